/*
 * Exercises VSTOLoaderSupport against myaddin.dll, an add-in assembly that AddinFixture compiles
 * once from AddinSource into a temporary folder shared by every test in the class. Tests write a
 * manifest naming a startup add-in class and install and uninstall it through the deployment
 * assembly's entry point, ClickOnceRegistrationService or ClickOnceRegistrationService_2. They
 * also register the assembly directly with ClickOnceRegisterForComInterop. After each step they
 * inspect the Office add-in, CLSID and ProgID registry keys. Every test rewrites the same manifest
 * file, which works because xUnit runs the tests of one class one at a time.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using ObroVik.Deployment;
using Xunit;

namespace ObroVik.Tests
{
	/// <summary>
	/// Created once for the class by xUnit and handed to the test class's constructor; Dispose
	/// removes the Outlook.Application key it made but leaves the CLSID key.
	/// </summary>
	public sealed class AddinFixture : IDisposable
	{
		public readonly TempFolder Folder = new TempFolder();

		public AddinFixture()
		{
			// Outlook is installed, Excel is not; HKEY_CLASSES_ROOT\CLSID is there, as on Windows.
			Registry.ClassesRoot.CreateSubKey(@"Outlook.Application\CurVer").SetValue("", "Outlook.Application.12");
			Registry.ClassesRoot.CreateSubKey("CLSID").Close();
			// Builds AddinSource into myaddin.dll in the shared folder; the manifests and the COM
			// registration test all point at this one assembly.
			Compiler.Library(Folder.File("myaddin.dll"), DeploymentTests.AddinSource);
		}

		public void Dispose()
		{
			Registry.ClassesRoot.DeleteSubKeyTree("Outlook.Application", false);
			Folder.Dispose();
		}
	}

	public class DeploymentTests : IClassFixture<AddinFixture>
	{
		/// <summary>
		/// Three add-in classes, each of which returns its module from GetModuleType: AddinModule
		/// itself, NoProgIdModule with an empty ProgID, and AllUsersModule, which registers for all
		/// users. The fixed Guid attributes let the tests name the CLSID keys, and the register
		/// function writes Registered = 1 under whatever key it is given.
		/// </summary>
		internal const string AddinSource = @"
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
namespace MyAddin
{
	[Guid(""5C3C1E8A-0B7B-4E1F-9A55-0D2F7E1B9A01"")]
	public class ThisAddIn { internal Type GetModuleType() { return typeof(AddinModule); } }
	[Guid(""5C3C1E8A-0B7B-4E1F-9A55-0D2F7E1B9A03"")]
	public class NoProgIdAddIn { internal Type GetModuleType() { return typeof(NoProgIdModule); } }
	[Guid(""5C3C1E8A-0B7B-4E1F-9A55-0D2F7E1B9A05"")]
	public class AllUsersAddIn { internal Type GetModuleType() { return typeof(AllUsersModule); } }
	[Guid(""5C3C1E8A-0B7B-4E1F-9A55-0D2F7E1B9A02""), ProgId(""MyAddin.AddinModule"")]
	public class AddinModule : Component
	{
		public static int Uninstalled;
		public virtual string GetProgID() { return ""MyAddin.AddinModule""; }
		public string AddinName { get { return ""My Add-in""; } }
		public virtual bool RegisterForAllUsers { get { return false; } }
		public int SupportedApps { get { return 4 | 1; } }
		public string Description { get { return ""Adds things to Outlook.""; } }
		public int LoadBehavior { get { return 3; } }
		public void UninstallControls() { Uninstalled++; }
		[ComRegisterFunction] private static void Register(string key) { Microsoft.Win32.Registry.SetValue(key, ""Registered"", 1); }
	}
	[Guid(""5C3C1E8A-0B7B-4E1F-9A55-0D2F7E1B9A04"")]
	public class NoProgIdModule : AddinModule { public override string GetProgID() { return """"; } }
	[Guid(""5C3C1E8A-0B7B-4E1F-9A55-0D2F7E1B9A06"")]
	public class AllUsersModule : AddinModule
	{
		public override string GetProgID() { return ""MyAddin.AllUsersModule""; }
		public override bool RegisterForAllUsers { get { return true; } }
	}
}";

		/// <summary>
		/// AddinModule's CLSID, taken from its Guid attribute in AddinSource.
		/// </summary>
		private const string Clsid = "{5C3C1E8A-0B7B-4E1F-9A55-0D2F7E1B9A02}";
		private const string OutlookKey = @"Software\Microsoft\Office\Outlook\Addins\MyAddin.AddinModule";
		private const string ExcelKey = @"Software\Microsoft\Office\Excel\Addins\MyAddin.AddinModule";

		private readonly TempFolder folder;

		public DeploymentTests(AddinFixture fixture)
		{
			folder = fixture.Folder;
		}

		/// <summary>
		/// Writes myaddin.dll.manifest with startupClass as the entry point's clrClassInvocation
		/// class, replacing any manifest an earlier test left, and returns its path.
		/// </summary>
		private string Manifest(string startupClass)
		{
			string path = folder.File("myaddin.dll.manifest");
			File.WriteAllText(path,
				"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
				"<assembly xmlns=\"urn:schemas-microsoft-com:asm.v1\" xmlns:asmv2=\"urn:schemas-microsoft-com:asm.v2\" manifestVersion=\"1.0\">\n" +
				"  <assemblyIdentity name=\"myaddin.dll\" version=\"1.0.0.0\" />\n" +
				"  <asmv2:entryPoint name=\"Startup\" dependencyName=\"dependency0\">\n" +
				"    <asmv2:clrClassInvocation class=\"" + startupClass + "\" />\n" +
				"  </asmv2:entryPoint>\n" +
				"</assembly>\n");
			return path;
		}

		private static int Start(params string[] args)
		{
			// Invokes the deployment assembly's Main by reflection with these arguments and
			// returns its exit code; the tests see 0 and 1.
			return (int)typeof(VSTOLoaderSupport).Assembly.EntryPoint.Invoke(null, new object[] { args });
		}

		private static bool Exists(string key)
		{
			// Looks only under HKEY_CURRENT_USER.
			using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
				return k != null;
		}

		[Fact]
		public void InstallsAndUninstallsFromTheManifest()
		{
			string manifest = Manifest("MyAddin.ThisAddIn");

			Assert.Equal(0, Start("/install=" + manifest));
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(OutlookKey))
			{
				Assert.Equal("My Add-in", key.GetValue("FriendlyName"));
				Assert.Equal("Adds things to Outlook.", key.GetValue("Description"));
				Assert.Equal(3, key.GetValue("LoadBehavior"));
				Assert.Equal(manifest, key.GetValue("Manifest"));
			}
			// Only the Outlook add-in key is written; ExcelKey stays absent.
			Assert.False(Exists(ExcelKey));
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + Clsid + @"\InprocServer32"))
			{
				// InprocServer32 locates the add-in through the manifest's folder and file name.
				Assert.Equal(folder.Path, key.GetValue("ManifestLocation"));
				Assert.Equal("myaddin.dll.manifest", key.GetValue("ManifestName"));
			}
			Assert.True(Exists(@"Software\Classes\MyAddin.AddinModule\CLSID"));

			// Uninstall runs in a separate application domain.
			new VSTOLoaderSupport().ClickOnceRegistrationService(new[] { "/uninstall=" + manifest }, 0);
			Assert.False(Exists(OutlookKey));
			Assert.False(Exists(@"Software\Classes\CLSID\" + Clsid));
			Assert.False(Exists(@"Software\Classes\MyAddin.AddinModule"));
		}

		[Fact]
		public void RegistersInTheSameDomain()
		{
			string manifest = Manifest("MyAddin.ThisAddIn");
			VSTOLoaderSupport loader = new VSTOLoaderSupport();

			loader.ClickOnceRegistrationService_2(new[] { "/install=" + manifest }, 0);
			Assert.True(Exists(OutlookKey));

			loader.ClickOnceRegistrationService_2(new[] { "/uninstall=" + manifest }, 0);
			Assert.False(Exists(OutlookKey));
			Assert.False(Exists(@"Software\Classes\CLSID\" + Clsid));
		}

		[Fact]
		public void MissingManifestDoesNothingAndEmptyProgIdFails()
		{
			// A manifest that does not exist installs nothing, yet the run still exits with 0.
			Assert.Equal(0, Start("/install=" + folder.File("missing.dll.manifest")));
			Assert.False(Exists(OutlookKey));

			string manifest = Manifest("MyAddin.NoProgIdAddIn");
			ApplicationException error = Assert.Throws<ApplicationException>(() =>
				new VSTOLoaderSupport().ClickOnceRegistrationService(new[] { "/install=" + manifest }, 0));
			Assert.Equal("The 'My Add-in' add-in doesn't have the ProgID.", error.Message);
			// The entry point turns that same exception into exit code 1.
			Assert.Equal(1, Start("/install=" + manifest));
		}

		[Fact]
		public void RegistersAssemblyForComInterop()
		{
			string inproc = @"Software\Classes\CLSID\" + Clsid + @"\InprocServer32";
			VSTOLoaderSupport loader = new VSTOLoaderSupport();

			Assert.True(loader.ClickOnceRegisterForComInterop(true, "assembly", folder.File("myaddin.dll"), false, null));
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(inproc))
			{
				Assert.Equal("MyAddin.AddinModule", key.GetValue("Class"));
				Assert.StartsWith("myaddin, Version=0.0.0.0", (string)key.GetValue("Assembly"));
				Assert.Equal("v4.0.30319", key.GetValue("RuntimeVersion"));
				Assert.Equal(new Uri(folder.File("myaddin.dll")).AbsoluteUri, key.GetValue("CodeBase"));
			}
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\MyAddin.AddinModule\CLSID"))
				Assert.Equal(Clsid, key.GetValue(""));
			// The register function is declared on the module's base class.
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\{5C3C1E8A-0B7B-4E1F-9A55-0D2F7E1B9A06}"))
				Assert.Equal(1, key.GetValue("Registered"));

			// Passing false as the first argument unregisters the assembly, removing the CLSID and
			// ProgID keys again.
			Assert.True(loader.ClickOnceRegisterForComInterop(false, "assembly", folder.File("myaddin.dll"), false, null));
			Assert.False(Exists(@"Software\Classes\CLSID\" + Clsid));
			Assert.False(Exists(@"Software\Classes\MyAddin.AddinModule"));
		}

		[Fact]
		public void RegistersForAllUsers()
		{
			string manifest = Manifest("MyAddin.AllUsersAddIn");
			string clsid = @"CLSID\{5C3C1E8A-0B7B-4E1F-9A55-0D2F7E1B9A06}";
			string machineKey = @"Software\Microsoft\Office\Outlook\Addins\MyAddin.AllUsersModule";
			VSTOLoaderSupport loader = new VSTOLoaderSupport();

			// With RegisterForAllUsers, the CLSID (whose InprocServer32 default is the VSTO loader
			// path) and the ProgID go under HKEY_CLASSES_ROOT. The add-in key goes under
			// HKEY_LOCAL_MACHINE, with no OBDELIXStartMode value.
			loader.ClickOnceRegistrationService_2(new[] { "/install=" + manifest }, 0);
			using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(clsid + @"\InprocServer32"))
				Assert.Equal(Globals.GetVSTOLoaderPath(), key.GetValue(""));
			using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"MyAddin.AllUsersModule\CLSID"))
				Assert.Equal("{5C3C1E8A-0B7B-4E1F-9A55-0D2F7E1B9A06}", key.GetValue(""));
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(machineKey))
			{
				Assert.Equal("My Add-in", key.GetValue("FriendlyName"));
				Assert.Null(key.GetValue("OBDELIXStartMode"));
			}
			// Exists looks under HKEY_CURRENT_USER, so the add-in key is written there as well.
			Assert.True(Exists(machineKey));

			loader.ClickOnceRegistrationService_2(new[] { "/uninstall=" + manifest }, 0);
			Assert.Null(Registry.ClassesRoot.OpenSubKey(clsid));
			Assert.Null(Registry.ClassesRoot.OpenSubKey("MyAddin.AllUsersModule"));
			Assert.Null(Registry.LocalMachine.OpenSubKey(machineKey));
			// Uninstall clears the key from both hives and removes the CLSID and ProgID entries.
			Assert.False(Exists(machineKey));
		}
	}
}
