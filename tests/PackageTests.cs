using System;
using System.IO;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using ObroVik.Prism.VSTO.Wizard;
using ObroVik.StandIns;
using Xunit;

namespace ObroVik.Tests
{
	public class PackageTests : StandInTest
	{
		private const string Addins = @"Software\Microsoft\Office\Outlook\Addins";
		private const string FormRegion = @"Software\Microsoft\Office\Outlook\FormRegions\IPM.Note.MyRegion";
		private readonly ADXVSTOPackage package = new ADXVSTOPackage();
		/// <summary>
		/// bin/Debug under the temporary folder, the same place as the OutputPath that OpenProject
		/// writes into the project file.
		/// </summary>
		private readonly string output;

		/// <summary>
		/// Visual Studio sites the package; the add-in built into bin\Debug references Outlook's
		/// interop assembly, and Outlook knows it and its form region.
		/// </summary>
		public PackageTests()
		{
			((IVsPackage)package).SetSite(ide);
			output = folder.File("bin/Debug");
			Directory.CreateDirectory(output);
			// The fake interop assembly holds only the Application type; MyAddin.dll references
			// it, so ThisAddIn's field has Outlook's type.
			string outlook = Compiler.Library(folder.File("Microsoft.Office.Interop.Outlook.dll"),
				"namespace Microsoft.Office.Interop.Outlook { public class Application { } }");
			Compiler.Library(Path.Combine(output, "MyAddin.dll"),
				"[assembly: System.Runtime.InteropServices.Guid(\"0B5E8A7C-2D71-4F3A-9C61-8E4D2B7A1F05\")]\n" +
				"public class ThisAddIn { public Microsoft.Office.Interop.Outlook.Application Application; }", outlook);
			SetManifest("MyAddin", Path.Combine(output, "MyAddin.vsto") + "|vstolocal");
			using (RegistryKey region = Registry.CurrentUser.CreateSubKey(FormRegion))
			{
				// One value names MyAddin and the other names OtherAddin; removal must drop only
				// the first.
				region.SetValue("MyRegion", "=MyAddin");
				region.SetValue("OtherRegion", "=OtherAddin");
			}
		}

		/// <summary>
		/// Every key is closed at once: Mono's registry caches open keys in each application
		/// domain, and the add-in's keys are removed in a separate one.
		/// </summary>
		private static void SetManifest(string addin, string manifest)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Addins + @"\" + addin))
				key.SetValue("Manifest", manifest);
		}

		private void Select(string projectFile)
		{
			// Clearing first makes the given project the only selection that the command status
			// and commands act on.
			ide.Selected.Clear();
			ide.Selected.Add(OpenProject(projectFile, "Outlook"));
		}

		private static bool Exists(string key)
		{
			using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
				return k != null;
		}

		private void AssertAddinRemoved()
		{
			Assert.False(Exists(Addins + @"\MyAddin"));
			using (RegistryKey region = Registry.CurrentUser.OpenSubKey(FormRegion))
			{
				// Removing the whole region key would also drop OtherRegion, so this checks that
				// the removal matches values by add-in name.
				Assert.Null(region.GetValue("MyRegion"));
				Assert.Equal("=OtherAddin", region.GetValue("OtherRegion"));
			}
		}

		private uint QueryStatus(uint command)
		{
			Guid group = GuidList.guidVSTOPackageCmdSet;
			OLECMD[] commands = { new OLECMD { cmdID = command } };
			((IOleCommandTarget)package).QueryStatus(ref group, 1, commands, IntPtr.Zero);
			// QueryStatus writes cmdf into the array element in place, so the flags are read back
			// from it after the call.
			return commands[0].cmdf;
		}

		[Fact]
		public void StartsWithoutTheResourceLibrary()
		{
			string name;
			Assert.Equal(0, ((IVsInstalledProduct)package).OfficialName(out name));
			Assert.Equal(string.Empty, name);
			Assert.Equal(ide.MainWindow.HWnd, package.Handle);
		}

		[Fact]
		public void RegistersForTheFlaggedVisualStudioVersions()
		{
			// Only the VS2008 flag is set below, so the package is registered under the 9.0 hive
			// and the 8.0 Packages key stays absent.
			string root = @"Software\Microsoft\VisualStudio\9.0\";
			string packageKey = root + @"Packages\{531217A0-0663-48BC-B49C-77DDBA2824E5}";
			using (RegistryKey flags = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ObroVik\InstalledProducts\VSTO Support for Delphi Prism"))
				flags.SetValue("VS2008", 1);
			ADXVSTOPackage.PackageRegister(typeof(ADXVSTOPackage));
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(packageKey))
			{
				Assert.Equal(typeof(ADXVSTOPackage).FullName, key.GetValue("Class"));
				// The expected CodeBase is the local file path converted from the assembly's
				// CodeBase URI.
				Assert.Equal(new Uri(typeof(ADXVSTOPackage).Assembly.CodeBase).LocalPath, key.GetValue("CodeBase"));
				Assert.Equal("VSTO Support for Delphi Prism", key.GetValue("ProductName"));
				Assert.Equal(207, key.GetValue("ID"));
			}
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(root + @"AutoLoadPackages\{F1536EF8-92EC-443C-9ED7-FDADF150DA82}"))
				Assert.Equal(0, key.GetValue("{531217A0-0663-48BC-B49C-77DDBA2824E5}"));
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(root + @"InstalledProducts\VSTO Support for Delphi Prism"))
				Assert.Equal(1, key.GetValue("UseInterface"));
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(root + "Menus"))
				Assert.Equal(", 1000, 1", key.GetValue("{531217A0-0663-48BC-B49C-77DDBA2824E5}"));
			Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\VisualStudio\8.0\Packages"));

			ADXVSTOPackage.PackageUnregister(typeof(ADXVSTOPackage));
			Assert.Null(Registry.LocalMachine.OpenSubKey(packageKey));
			Assert.Null(Registry.LocalMachine.OpenSubKey(root + @"InstalledProducts\VSTO Support for Delphi Prism"));
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(root + "Menus"))
				Assert.Null(key.GetValue("{531217A0-0663-48BC-B49C-77DDBA2824E5}"));

			// Once the flags key is gone, no version is flagged, so registering again writes no
			// package key.
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ObroVik");
			ADXVSTOPackage.PackageRegister(typeof(ADXVSTOPackage));
			Assert.Null(Registry.LocalMachine.OpenSubKey(packageKey));
		}

		[Fact]
		public void CleanCommandRemovesTheBuiltAddinOfAnOxygeneProject()
		{
			Select("MyAddin.csproj");
			// The command is supported but invisible for the C# project, and supported and enabled
			// for the Oxygene one.
			Assert.Equal((uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE), QueryStatus(0x0540));
			Select("MyAddin.oxygene");
			Assert.Equal((uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED), QueryStatus(0x0540));

			Guid group = GuidList.guidVSTOPackageCmdSet;
			using (Dialogs dialogs = new Dialogs())
			{
				Assert.Equal(0, ((IOleCommandTarget)package).Exec(ref group, 0x0540, 0, IntPtr.Zero, IntPtr.Zero));
				Assert.Empty(dialogs.Seen);
			}
			AssertAddinRemoved();
			// A command id the package does not handle in the same group is reported as not
			// supported.
			Assert.Equal(unchecked((int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED), ((IOleCommandTarget)package).Exec(ref group, 0x0599, 0, IntPtr.Zero, IntPtr.Zero));
		}

		[Fact]
		public void IdeCleanOfACSharpProjectRemovesTheBuiltAddin()
		{
			Select("MyAddin.csproj");
			using (Dialogs dialogs = new Dialogs())
			{
				ide.Application.ExecuteCommand("Build.CleanSelection", string.Empty);
				Assert.Empty(dialogs.Seen);
			}
			AssertAddinRemoved();
		}

		[Fact]
		public void BuildRemovesStaleAddinsOfTheOutputFolder()
		{
			// OldAddin's manifest lies in the output folder and OtherAddin's outside it, so a
			// build should drop only OldAddin and keep MyAddin.
			SetManifest("OldAddin", Path.Combine(output, "OldAddin.vsto"));
			SetManifest("OtherAddin", folder.File("other/OtherAddin.vsto"));
			Select("MyAddin.csproj");
			using (Dialogs dialogs = new Dialogs())
			{
				ide.Application.ExecuteCommand("Build.BuildSelection", string.Empty);
				Assert.Empty(dialogs.Seen);
			}
			Assert.False(Exists(Addins + @"\OldAddin"));
			Assert.True(Exists(Addins + @"\OtherAddin"));
			Assert.True(Exists(Addins + @"\MyAddin"));
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Office");
		}
	}
}
