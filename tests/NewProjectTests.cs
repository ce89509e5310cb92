using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using EnvDTE;
using Microsoft.Win32;
using ObroVik.Prism.VSTO.Wizard;
using ObroVik.StandIns;
using Xunit;

namespace ObroVik.Tests
{
	public class NewProjectTests : StandInTest
	{
		/// <summary>Runs the .vsz wizard for a new project; the dialog is answered by finish.</summary>
		private wizardResult NewProject(Dialogs dialogs, bool exclusive = true)
		{
			// Execute reads these arguments by position; MyAddin and folder/MyAddin are the name
			// and location the assertions look for, and exclusive decides between a new .sln and
			// the open solution.
			object[] context = { "{0F90E1D0-4999-11D1-B6D1-00A0C90F2744}", "MyAddin", folder.File("MyAddin"),
				folder.File(@"vs\Common7\IDE\"), exclusive, string.Empty, false, "3.5" };
			object[] custom = { "WIZARD_NAME = ADXVSTOWIZ", string.Empty, "WIZARD_UI = TRUE", "WIZARD_INSTALL_PATH = " + folder.File("bin") };
			wizardResult result = wizardResult.wizardResultFailure;
			// Execute blocks while the wizard's form is modal; the caller's running Dialogs timer
			// still ticks in that message loop and answers the form.
			new ADXVSTOWizard().Execute(ide.Application, IntPtr.Zero, ref context, ref custom, ref result);
			return result;
		}

		/// <summary>
		/// Answers only the form whose type is named OBDELIXWizUI, choosing host and version and
		/// accepting it, then returns true so Dialogs leaves it open; any other form returns false
		/// and is closed, its text kept in Seen.
		/// </summary>
		internal static Func<Form, bool> Finish(string host, string version)
		{
			return form =>
			{
				if (!form.GetType().Name.Equals("OBDELIXWizUI"))
					return false;
				// Find uses Single, so this throws unless exactly one control of that name exists
				// on the form.
				Dialogs.Find<RadioButton>(form, host).Checked = true;
				Dialogs.Find<ComboBox>(form, "cmbVersion").SelectedItem = version;
				form.AcceptButton.PerformClick();
				return true;
			};
		}

		[Fact]
		public void MakesAnOutlookAddinWithItsSetupProject()
		{
			using (Dialogs dialogs = new Dialogs(Finish("Outlook", "2003")))
			{
				Assert.Equal(wizardResult.wizardResultSuccess, NewProject(dialogs));
				Assert.Single(dialogs.Seen);
			}

			string project = folder.File("MyAddin/MyAddin.oxygene");
			Assert.Contains("[assembly: AssemblyTitle('MyAddin')]", File.ReadAllText(folder.File("MyAddin/Properties/AssemblyInfo.pas")));
			Assert.Contains("namespace MyAddin;", File.ReadAllText(folder.File("MyAddin/ThisAddIn.pas")));
			Assert.Contains("Application: Microsoft.Office.Interop.Outlook.Application;", File.ReadAllText(folder.File("MyAddin/ThisAddin.Designer.pas")));
			Assert.Contains("hostitem:namespace=\"MyAddin\"", File.ReadAllText(folder.File("MyAddin/ThisAddin.Designer.xml")));
			Assert.Equal("hostItem", XDocument.Load(folder.File("MyAddin/ThisAddin.Designer.xml")).Root.Name.LocalName);
			string text = File.ReadAllText(project);
			Assert.DoesNotContain("%", text);
			Assert.Contains("<AssemblyName>MyAddin</AssemblyName>", text);
			Assert.Contains("<Reference Include=\"Microsoft.Office.Tools.Common\">", text);
			Assert.Contains("<Reference Include=\"System.Core\">", text);
			Assert.True(File.Exists(folder.File("MyAddin/MyAddin.snk")));
			Assert.True(File.Exists(folder.File("MyAddin/MyAddin.sln")));

			string setup = File.ReadAllText(folder.File("MyAddin/MyAddinSetup/MyAddinSetup.vdproj"));
			Assert.DoesNotContain("\"TargetName\" = \"8:ObroVik.VSTO.dll\"", setup);
			Assert.DoesNotContain("MyAddin.vsto", setup);
			// Carriage returns are stripped so that matching the reference line followed by its
			// Folder line works with either line ending.
			Assert.Contains("\"TargetName\" = \"8:Microsoft.Office.Tools.Common.dll\"\n            \"Folder\" = \"8:_", setup.Replace("\r", ""));
			Assert.Contains("\"Exclude\" = \"11:TRUE\"", setup);
			Assert.Contains("\"Register\" = \"3:1\"", setup);
			Assert.Equal("ThisAddIn.pas", ide.ActiveWindow.Caption);
			Assert.DoesNotContain(ide.Windows, w => w.Object is dpplg80.IVsdFileSystemEditor);
		}

		[Fact]
		public void AddsTheProjectToTheOpenSolution()
		{
			ide.Solution.SaveAs(folder.File("Existing.sln"));
			using (Dialogs dialogs = new Dialogs(Finish("Outlook", "2003")))
			{
				Assert.Equal(wizardResult.wizardResultSuccess, NewProject(dialogs, exclusive: false));
				// Passing dialogs.All as the message prints every dialog text if the count is
				// wrong.
				Assert.True(dialogs.Seen.Count == 1, dialogs.All);
			}
			Assert.Contains("MyAddin.oxygene", File.ReadAllText(folder.File("Existing.sln")));
			Assert.False(File.Exists(folder.File("MyAddin/MyAddin.sln")));
		}

		[Fact]
		public void BacksOutWithoutOfficeAndCancelsFromTheDialog()
		{
			// Removing Outlook.Application, which StandInTest registered, makes the wizard show a
			// message and back out; the default answer closes that message.
			Registry.ClassesRoot.DeleteSubKeyTree("Outlook.Application", false);
			using (Dialogs dialogs = new Dialogs())
			{
				Assert.Equal(wizardResult.wizardResultBackOut, NewProject(dialogs));
				Assert.Contains("The supported version of Microsoft Office is not installed.", dialogs.All);
			}

			Installation.Office("Outlook", 11);
			using (Dialogs dialogs = new Dialogs(form => { form.CancelButton.PerformClick(); return true; }))
				Assert.Equal(wizardResult.wizardResultCancel, NewProject(dialogs));
			Assert.False(Directory.Exists(folder.File("MyAddin/Properties")));
		}

		[Fact]
		public void ShowsTheCertificateErrorOfOffice2007AndStillMakesTheProject()
		{
			using (Dialogs dialogs = new Dialogs(Finish("Excel", "2007")))
			{
				Assert.Equal(wizardResult.wizardResultSuccess, NewProject(dialogs));
				// The second dialog comes after the wizard form, and the default answer from
				// Finish closes it without stopping the project from being made.
				Assert.True(dialogs.Seen.Count == 2, dialogs.All);
				Assert.Contains("advapi32", dialogs.Seen[1]);
			}
			string text = File.ReadAllText(folder.File("MyAddin/MyAddin.oxygene"));
			Assert.Contains("<OfficeApplication>Excel</OfficeApplication>", text);
			Assert.Contains("<Compile Include=\"MyRibbon.pas\">", text);
			Assert.Contains("RibbonType := 'Microsoft.Excel.Workbook';", File.ReadAllText(folder.File("MyAddin/MyRibbon.Designer.pas")));
			Assert.False(File.Exists(folder.File("MyAddin/MyAddin.pfx")));
		}
	}
}
