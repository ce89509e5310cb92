/*
 * Runs the .vstemplate wizard for a new item and for a new project. AddItem starts the wizard as a
 * new item on the selected project and asks whether OutlookFormRegion.pas may be added, which
 * should succeed only for an Outlook project. NewProject passes a replacement dictionary and
 * returns the destination folder, with Finish from NewProjectTests answering the wizard form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Microsoft.VisualStudio.TemplateWizard;
using Microsoft.Win32;
using ObroVik.Prism.VSTO.Wizard;
using ObroVik.StandIns;
using Xunit;

namespace ObroVik.Tests
{
	public class TemplateWizardTests : StandInTest
	{
		private void SelectProject(string application)
		{
			ide.Selected.Clear();
			// The application name is both the project file name and the host written into it, so
			// selecting Excel gives a non-Outlook project.
			ide.Selected.Add(OpenProject(application + ".oxygene", application));
		}

		private bool AddItem()
		{
			ADXVSTO3Wizard wizard = new ADXVSTO3Wizard();
			// ShouldAddProjectItem is asked on the same instance after RunStarted has seen the
			// selected project.
			wizard.RunStarted(ide.Application, new Dictionary<string, string> { { "$targetframeworkversion$", "3.5" } }, WizardRunKind.AsNewItem, new object[0]);
			return wizard.ShouldAddProjectItem("OutlookFormRegion.pas");
		}

		[Fact]
		public void AcceptsItemsOnlyForOutlookProjects()
		{
			SelectProject("Outlook");
			using (Dialogs dialogs = new Dialogs())
			{
				Assert.True(AddItem());
				Assert.Empty(dialogs.Seen);
			}

			SelectProject("Excel");
			using (Dialogs dialogs = new Dialogs())
			{
				Assert.False(AddItem());
				Assert.Contains("The wrong target application.", dialogs.All);
			}
		}

		/// <summary>Runs the .vstemplate wizard for a new project; its dialog is answered by finish.</summary>
		private string NewProject(bool exclusive)
		{
			string location = folder.File("MyAddin");
			Dictionary<string, string> replacements = new Dictionary<string, string>
			{
				{ "$targetframeworkversion$", "3.5" }, { "$projectname$", "MyAddin" }, { "$destinationdirectory$", location },
				{ "$solutiondirectory$", location }, { "$installpath$", folder.File(@"vs\Common7\IDE\") }, { "$exclusiveproject$", exclusive.ToString() }
			};
			new ADXVSTO3Wizard().RunStarted(ide.Application, replacements, WizardRunKind.AsNewProject, new object[0]);
			return location;
		}

		[Fact]
		public void MakesTheProject()
		{
			string location;
			using (new Dialogs(NewProjectTests.Finish("Outlook", "2007")))
				location = NewProject(true);

			string project = File.ReadAllText(Path.Combine(location, "MyAddin_temp.oxygene"));
			Assert.Contains("<OfficeApplication>Outlook</OfficeApplication>", project);
			Assert.Contains("OfficeVersion=\"12.0\"", project);
			Assert.Contains("<Reference Include=\"Microsoft.Office.Tools.v9.0\">", project);
			Assert.Contains("OBDELIXModule.Initialize(self, typeOf(OBDELIXModule));", File.ReadAllText(Path.Combine(location, "ThisAddIn.pas")));
			Assert.Equal("hostItem", XDocument.Load(Path.Combine(location, "ThisAddin.Designer.xml")).Root.Name.LocalName);
			Assert.True(File.Exists(Path.Combine(location, "MyAddin.sln")));
			Assert.Equal("ThisAddIn.pas", ide.ActiveWindow.Caption);
		}

		[Fact]
		public void AddsTheProjectToTheOpenSolutionWithoutRibbonFilesForALaterOffice()
		{
			// With Excel registered as version 14, picking 2007 still gives OfficeVersion 14.0 and
			// no MyRibbon entry, as the checks below expect.
			Installation.Office("Excel", 14);
			ide.Solution.SaveAs(folder.File("Existing.sln"));
			string location;
			using (Dialogs dialogs = new Dialogs(NewProjectTests.Finish("Excel", "2007")))
			{
				location = NewProject(false);
				Assert.True(dialogs.Seen.Count == 1, dialogs.All);
			}

			string project = File.ReadAllText(Path.Combine(location, "MyAddin_temp.oxygene"));
			Assert.Contains("OfficeVersion=\"14.0\"", project);
			Assert.DoesNotContain("MyRibbon", project);
			Assert.False(File.Exists(Path.Combine(location, "MyAddin.sln")));
		}
	}
}
