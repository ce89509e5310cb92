using System;
using System.IO;
using EnvDTE;
using ObroVik.Prism.VSTO.Wizard;
using ObroVik.StandIns;
using Xunit;

namespace ObroVik.Tests
{
	public class AddItemTests : StandInTest
	{
		/// <summary>Runs the .vsz wizard to add an item to the project through its ProjectItems.</summary>
		private wizardResult AddItem(StandInProject project, string wizard, string itemName, Dialogs dialogs)
		{
			ProjectItems items = Automation.As<ProjectItems>(project.ProjectItems);
			// Context items follow the add-item .vsz order: wizard type, project name, the
			// project's ProjectItems, target directory, item name, installation directory and a
			// false silent flag.
			object[] context = { "{0F90E1D1-4999-11D1-B6D1-00A0C90F2744}", project.Name, items, folder.Path, itemName, folder.File("vs"), false };
			object[] custom = { "WIZARD_NAME = " + wizard, string.Empty };
			// Starts at failure, so a run that returns without setting the result reads as
			// failure.
			wizardResult result = wizardResult.wizardResultFailure;
			new ADXVSTOWizard().Execute(ide.Application, IntPtr.Zero, ref context, ref custom, ref result);
			return result;
		}

		private static StandInReference VSTOReference(StandInProject project)
		{
			return ((StandInVSProject)project.Object).References.Find("ObroVik.VSTO.dll");
		}

		[Theory]
		[InlineData("MyAddin.csproj", "OUTLOOKITEMEVENTSWIZ", "ItemEvents.cs", false)]
		[InlineData("MyAddin.vbproj", "OUTLOOKOPTIONSPAGEWIZ", "OptionsPage.vb", false)]
		[InlineData("MyAddin.oxygene", "OUTLOOKFOLDERSEVENTSWIZ", "FolderEvents.pas", true)]
		public void EndsAtTheActivationCheckWithTheReferenceAdded(string projectFile, string wizard, string itemName, bool copyLocalOnly)
		{
			StandInProject project = OpenProject(projectFile, "Outlook");
			using (Dialogs dialogs = new Dialogs())
			{
				Assert.Equal(wizardResult.wizardResultFailure, AddItem(project, wizard, itemName, dialogs));
				Assert.Contains("ObroVik library is not activated!", dialogs.All);
			}
			StandInReference reference = VSTOReference(project);
			// The run stops at the activation check, yet the reference was already added with
			// CopyLocal off. SpecificVersion equals copyLocalOnly, so only the Oxygene case leaves
			// it on, and no item file is written.
			Assert.False(reference.CopyLocal);
			Assert.Equal(copyLocalOnly, reference.SpecificVersion);
			Assert.False(File.Exists(folder.File(itemName)));
		}

		[Fact]
		public void ModuleNeedsTheLibraryBesideTheRegisteredWizard()
		{
			StandInProject project = OpenProject("MyAddin.csproj", "Outlook");
			using (Dialogs dialogs = new Dialogs())
			{
				Assert.Equal(wizardResult.wizardResultFailure, AddItem(project, "ADXMODULEWIZ", "AddinModule.cs", dialogs));
				Assert.Contains("The ObroVik.VSTO.dll assembly doesn't exist in the project referencies.", dialogs.All);
			}
			Assert.Null(VSTOReference(project));
		}

		[Fact]
		public void RefusesWrongNamesProjectsAndApplications()
		{
			StandInProject outlook = OpenProject("MyAddin.csproj", "Outlook");
			using (Dialogs dialogs = new Dialogs())
			{
				// A name containing a space is refused with wizardResultBackOut, the only case
				// here that does not report failure.
				Assert.Equal(wizardResult.wizardResultBackOut, AddItem(outlook, "OUTLOOKITEMEVENTSWIZ", "Item Events.cs", dialogs));
				Assert.Contains("The item name 'Item Events.cs' is not valid.", dialogs.All);
			}

			File.WriteAllText(folder.File("Plain.vbproj"), "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\" />");
			StandInProject plain = ide.Solution.AddFromFile(folder.File("Plain.vbproj"), false);
			using (Dialogs dialogs = new Dialogs())
			{
				Assert.Equal(wizardResult.wizardResultFailure, AddItem(plain, "OUTLOOKITEMEVENTSWIZ", "ItemEvents.vb", dialogs));
				Assert.Contains("The wrong project type.", dialogs.All);
			}

			StandInProject excel = OpenProject("Workbook.oxygene", "Excel");
			using (Dialogs dialogs = new Dialogs())
			{
				Assert.Equal(wizardResult.wizardResultFailure, AddItem(excel, "OUTLOOKITEMSEVENTSWIZ", "ItemsEvents.pas", dialogs));
				Assert.Contains("This item can only be added to the Microsoft Outlook add-in project.", dialogs.All);
			}
			Assert.Null(VSTOReference(excel));

			StandInProject native = OpenProject("Native.vcproj", "Outlook");
			using (Dialogs dialogs = new Dialogs())
			{
				// A C++ project makes the wizard throw instead of returning a result, and
				// SuppressUI is still false afterwards.
				Exception error = Assert.Throws<Exception>(() => AddItem(native, "OUTLOOKITEMEVENTSWIZ", "ItemEvents.h", dialogs));
				Assert.Equal("Unsupported project type.", error.Message);
			}
			Assert.False(ide.SuppressUI);
		}
	}
}
