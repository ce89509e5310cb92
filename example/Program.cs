using System;
using System.Collections.Generic;
using System.IO;
using EnvDTE;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TemplateWizard;
using Microsoft.Win32;
using ObroVik.Prism.VSTO.Wizard;
using ObroVik.StandIns;

/// <summary>
/// Plays Visual Studio's part for the wizards, on the stand-in IDE (stubs/):
///   Example.exe new &lt;folder&gt;          a new Oxygene add-in project through the .vsz wizard
///   Example.exe vstemplate &lt;folder&gt;   the same through the .vstemplate wizard
///   Example.exe item &lt;project file&gt; &lt;wizard&gt; &lt;item&gt;   an ObroVik item, for example
///                                         "item MyAddin.csproj OUTLOOKITEMEVENTSWIZ ItemEvents.cs"
///   Example.exe package &lt;project file&gt;  registers the package, sites it, selects the project and
///                                         sends the clean command 0x0540, the IDE's build and clean
/// The new-project dialog shows; choose the Office application and version and press Finish.
/// </summary>
internal static class Program
{
	[STAThread]
	private static int Main(string[] args)
	{
		if (args.Length < 2)
		{
			Console.Error.WriteLine("usage: Example.exe new|vstemplate <folder> | item <project file> <wizard> <item> | package <project file>");
			return 2;
		}
		string path = Path.GetFullPath(args[1]);
		string folder = args[0] == "item" || args[0] == "package" ? Path.GetDirectoryName(path) : path;
		string location = Path.Combine(folder, "MyAddin");
		// What Visual Studio 2008, its Tools for Office, the Oxygene package, the Windows SDK and
		// Office 2007 would have registered.
		Installation.VisualStudio("9.0", Path.Combine(folder, "sdk"));
		Installation.Office("Outlook", 12);
		VisualStudio ide = new VisualStudio("9.0");
		string installPath = Path.Combine(folder, @"vs\Common7\IDE\");

		if (args[0] == "package")
		{
			// As the registration tool, for Visual Studio 2008 as the product's setup flags it.
			using (RegistryKey flags = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ObroVik\InstalledProducts\VSTO Support for Delphi Prism"))
				flags.SetValue("VS2008", 1);
			ADXVSTOPackage.PackageRegister(typeof(ADXVSTOPackage));
			using (RegistryKey packages = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\VisualStudio\9.0\Packages"))
				Console.WriteLine("registered: " + string.Join(", ", packages.GetSubKeyNames()));

			// As the IDE: site the package, select the project, send its command and the IDE's own.
			ADXVSTOPackage package = new ADXVSTOPackage();
			((IVsPackage)package).SetSite(ide);
			ide.Selected.Add(ide.Solution.AddFromFile(path, false));
			Guid group = GuidList.guidVSTOPackageCmdSet;
			OLECMD[] commands = { new OLECMD { cmdID = 0x0540 } };
			((IOleCommandTarget)package).QueryStatus(ref group, 1, commands, IntPtr.Zero);
			Console.WriteLine("0x0540 status: " + (OLECMDF)commands[0].cmdf);
			Console.WriteLine("0x0540 exec: " + ((IOleCommandTarget)package).Exec(ref group, 0x0540, 0, IntPtr.Zero, IntPtr.Zero));
			ide.Application.ExecuteCommand("Build.BuildSelection", string.Empty);
			ide.Application.ExecuteCommand("Build.CleanSelection", string.Empty);
			((IVsPackage)package).Close();
			ADXVSTOPackage.PackageUnregister(typeof(ADXVSTOPackage));
			Console.WriteLine("unregistered");
		}
		else if (args[0] == "item")
		{
			Project project = ide.Application.Solution.AddFromFile(path, false);
			object[] context = { "{0F90E1D1-4999-11D1-B6D1-00A0C90F2744}", project.Name, project.ProjectItems, folder, args[3], installPath, false };
			object[] custom = { "WIZARD_NAME = " + args[2], string.Empty };
			wizardResult result = wizardResult.wizardResultFailure;
			new ADXVSTOWizard().Execute(ide.Application, ide.MainWindow.HWnd, ref context, ref custom, ref result);
			Console.WriteLine(result);
		}
		else if (args[0] == "new")
		{
			object[] context = { "{0F90E1D0-4999-11D1-B6D1-00A0C90F2744}", "MyAddin", location, installPath, true, string.Empty, false, "3.5" };
			object[] custom = { "WIZARD_NAME = ADXVSTOWIZ", string.Empty, "WIZARD_UI = TRUE", "WIZARD_INSTALL_PATH = " + Path.Combine(folder, "bin") };
			wizardResult result = wizardResult.wizardResultFailure;
			new ADXVSTOWizard().Execute(ide.Application, ide.MainWindow.HWnd, ref context, ref custom, ref result);
			Console.WriteLine(result);
		}
		else
		{
			Dictionary<string, string> replacements = new Dictionary<string, string>
			{
				{ "$targetframeworkversion$", "3.5" }, { "$projectname$", "MyAddin" }, { "$destinationdirectory$", location },
				{ "$solutiondirectory$", location }, { "$installpath$", installPath }, { "$exclusiveproject$", "True" }
			};
			new ADXVSTO3Wizard().RunStarted(ide.Application, replacements, WizardRunKind.AsNewProject, new object[0]);
		}
		if (Directory.Exists(location))
		{
			foreach (string file in Directory.GetFiles(location, "*", SearchOption.AllDirectories))
				Console.WriteLine(file.Substring(folder.Length + 1));
		}
		return 0;
	}
}
