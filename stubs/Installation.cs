// Stand-in for the installations the wizards look for in the registry: Visual Studio with the
// Tools for Office, the Oxygene package and the setup projects, the Windows SDK (whose sn.exe is
// Mono's), and Office applications.
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ObroVik.StandIns
{
	public static class Installation
	{
		public static void VisualStudio(string version, string sdkFolder)
		{
			string root = @"Software\Microsoft\VisualStudio\" + version;
			string tools = version == "9.0" ? "{D26B5834-CA88-4677-912A-EF20D6C4D589}" : "{B3B1084D-C66C-4f4c-B279-5C1BA6092AFB}";
			Set(Registry.LocalMachine, root + @"\Packages\" + tools, "InprocServer32", "mscoree.dll");
			Set(Registry.LocalMachine, root + @"\Packages\{5133A728-E83E-4C0D-BCB9-AB02B9C172C0}", "ProductVersion", "3.0");
			Set(Registry.LocalMachine, root + @"\Projects\{54435603-DBB4-11D2-8724-00A0C9A8B90C}", "Package", "{978C614F-708E-4E1A-B201-565925725DBA}");
			Set(Registry.LocalMachine, @"SOFTWARE\Microsoft\Microsoft SDKs\Windows", "CurrentInstallFolder", sdkFolder);
			Set(Registry.LocalMachine, @"SOFTWARE\Microsoft\.NETFramework", "sdkInstallRootv2.0", sdkFolder);
			Directory.CreateDirectory(Path.Combine(sdkFolder, "Bin"));
			File.Copy(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "sn.exe"), Path.Combine(sdkFolder, "Bin/sn.exe"), true);
		}

		/// <summary>An Office application, for example Office("Outlook", 12).</summary>
		public static void Office(string application, int version)
		{
			Set(Registry.ClassesRoot, application + @".Application\CurVer", string.Empty, application + ".Application." + version);
		}

		private static void Set(RegistryKey root, string key, string name, string value)
		{
			using (RegistryKey k = root.CreateSubKey(key))
				k.SetValue(name, value);
		}
	}
}
