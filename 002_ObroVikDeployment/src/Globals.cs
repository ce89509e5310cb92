using System;
using System.Globalization;
using System.IO;

namespace ObroVik
{
	/// <summary>
	/// Helpers shared by the wizard and the deployment program.
	/// </summary>
	public static class Globals
	{
		private static CultureInfo localization = CultureInfo.InvariantCulture;

		public static bool CompareOBDELIXStrings(string str1, string str2)
		{
			return String.Compare(str1, str2, true, localization) == 0;
		}

		public static int IndexOfOBDELIXString(string source, string str)
		{
			return localization.CompareInfo.IndexOf(source, str, CompareOptions.IgnoreCase);
		}

		/// <summary>
		/// The VSTO 2005 SE add-in loader, which reads ManifestLocation and ManifestName from the
		/// add-in's InprocServer32 key.
		/// </summary>
		public static string GetVSTOLoaderPath()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
				@"Microsoft Shared\VSTO\8.0\AddinLoader.dll");
		}

		/// <summary>
		/// A host counts as installed when its automation class names a current version, as
		/// HKEY_CLASSES_ROOT\Excel.Application\CurVer does for Excel.
		/// </summary>
		public static bool IsHostAppInstalled(OBDELIXOfficeHostApp host)
		{
			string progId;
			switch (host)
			{
				case OBDELIXOfficeHostApp.ohaExcel: progId = "Excel.Application"; break;
				case OBDELIXOfficeHostApp.ohaWord: progId = "Word.Application"; break;
				case OBDELIXOfficeHostApp.ohaOutlook: progId = "Outlook.Application"; break;
				case OBDELIXOfficeHostApp.ohaPowerPoint: progId = "PowerPoint.Application"; break;
				case OBDELIXOfficeHostApp.ohaProject: progId = "MSProject.Application"; break;
				case OBDELIXOfficeHostApp.ohaVisio: progId = "Visio.Application"; break;
				case OBDELIXOfficeHostApp.ohaInfoPath: progId = "InfoPath.Application"; break;
				default: return false;
			}
			using (OBDELIXRegistry key = OBDELIXRegistry.ClassesRoot.OpenKey(progId + @"\CurVer", false))
			{
				return key.CurrentKey != null;
			}
		}

		/// <summary>
		/// The key under HKEY_CURRENT_USER or HKEY_LOCAL_MACHINE that registers an add-in with its
		/// host, for example Software\Microsoft\Office\Outlook\Addins\MyAddin.Module. An empty
		/// progId gives the parent key that holds all add-ins of the host.
		/// </summary>
		public static string GetRegKey(OBDELIXOfficeHostApp host, string progId)
		{
			string key;
			switch (host)
			{
				case OBDELIXOfficeHostApp.ohaExcel: key = @"Software\Microsoft\Office\Excel\Addins"; break;
				case OBDELIXOfficeHostApp.ohaWord: key = @"Software\Microsoft\Office\Word\Addins"; break;
				case OBDELIXOfficeHostApp.ohaOutlook: key = @"Software\Microsoft\Office\Outlook\Addins"; break;
				case OBDELIXOfficeHostApp.ohaPowerPoint: key = @"Software\Microsoft\Office\PowerPoint\Addins"; break;
				case OBDELIXOfficeHostApp.ohaProject: key = @"Software\Microsoft\Office\MS Project\Addins"; break;
				case OBDELIXOfficeHostApp.ohaVisio: key = @"Software\Microsoft\Visio\Addins"; break;
				case OBDELIXOfficeHostApp.ohaInfoPath: key = @"Software\Microsoft\Office\InfoPath\Addins"; break;
				default: throw new ArgumentException("Unknown host application.", "host");
			}
			if (String.IsNullOrEmpty(progId))
				return key;
			return key + @"\" + progId;
		}
	}
}
