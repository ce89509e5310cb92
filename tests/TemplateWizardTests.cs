using System;
using System.Collections.Generic;
using System.IO;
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
			ide.Selected.Add(OpenProject(application + ".oxygene", application));
		}

		private bool AddItem()
		{
			ADXVSTO3Wizard wizard = new ADXVSTO3Wizard();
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

		[Fact]
		public void MakesTheProject()
		{
			string location = folder.File("MyAddin");
			Dictionary<string, string> replacements = new Dictionary<string, string>
			{
				{ "$targetframeworkversion$", "3.5" }, { "$projectname$", "MyAddin" }, { "$destinationdirectory$", location },
				{ "$solutiondirectory$", location }, { "$installpath$", folder.File(@"vs\Common7\IDE\") }, { "$exclusiveproject$", "True" }
			};
			using (new Dialogs(NewProjectTests.Finish("Outlook", "2007")))
				new ADXVSTO3Wizard().RunStarted(ide.Application, replacements, WizardRunKind.AsNewProject, new object[0]);

			string project = File.ReadAllText(Path.Combine(location, "MyAddin_temp.oxygene"));
			Assert.Contains("<OfficeApplication>Outlook</OfficeApplication>", project);
			Assert.Contains("OfficeVersion=\"12.0\"", project);
			Assert.Contains("<Reference Include=\"Microsoft.Office.Tools.v9.0\">", project);
			Assert.Contains("OBDELIXModule.Initialize(self, typeOf(OBDELIXModule));", File.ReadAllText(Path.Combine(location, "ThisAddIn.pas")));
			Assert.True(File.Exists(Path.Combine(location, "MyAddin.sln")));
			Assert.Equal("ThisAddIn.pas", ide.ActiveWindow.Caption);
		}
	}
}
