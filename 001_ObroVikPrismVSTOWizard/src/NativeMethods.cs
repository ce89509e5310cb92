using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObroVik.Prism.VSTO.Wizard
{
	/// <summary>
	/// String helpers of the wizard and the package, and their error dialog. The comparisons
	/// ignore case under the invariant culture.
	/// </summary>
	internal static class NativeMethods
	{
		public static bool CompareOBDELIXStrings(string str1, string str2)
		{
			return Globals.CompareOBDELIXStrings(str1, str2);
		}

		public static int IndexOfOBDELIXString(string source, string str)
		{
			return Globals.IndexOfOBDELIXString(source, str);
		}

		public static int LastIndexOfOBDELIXString(string source, string str)
		{
			return CultureInfo.InvariantCulture.CompareInfo.LastIndexOf(source, str, CompareOptions.IgnoreCase);
		}

		public static string ToUpperOBDELIXString(string str)
		{
			return str.ToUpper(CultureInfo.InvariantCulture);
		}

		public static string GetVSTORegKey(OBDELIXOfficeHostApp host, string progId)
		{
			return Globals.GetRegKey(host, progId);
		}

		/// <summary>
		/// Type.GetTypeFromProgID. Where the runtime has no COM activation (Mono), the class is
		/// the loaded one whose [ProgId] matches.
		/// </summary>
		public static Type GetTypeFromProgID(string progId, bool throwOnError = false)
		{
			try
			{
				return Type.GetTypeFromProgID(progId, throwOnError);
			}
			catch (NotImplementedException)
			{
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					if (assembly.IsDynamic)
						continue;
					foreach (Type type in assembly.GetExportedTypes())
					{
						ProgIdAttribute[] attributes = (ProgIdAttribute[])type.GetCustomAttributes(typeof(ProgIdAttribute), false);
						if (attributes.Length > 0 && CompareOBDELIXStrings(attributes[0].Value, progId))
							return type;
					}
				}
				if (throwOnError)
					throw new COMException("The class " + progId + " is not registered.");
				return null;
			}
		}

		/// <summary>
		/// Releases a COM object; an object of this runtime needs no release.
		/// </summary>
		public static void ReleaseComObject(object o)
		{
			if (Marshal.IsComObject(o))
				Marshal.ReleaseComObject(o);
		}

		public static void DoError(object sender, Exception e)
		{
			string library = sender is ADXVSTOPackage ? "Package" : "Wizard";
			OBDELIXExceptionManager.ShowDialog(
				string.Format("{0} error: the wizard has fired an exception. ", sender.GetType().FullName),
				"Error occured in the code of VSTO Support for Delphi Prism " + library +
				" library. See 'Details' section to get more detailed information about the error.",
				e, MessageBoxButtons.OK, MessageBoxIcon.Hand, OBDELIXExceptionManager.UserErrorDefaultButton.Default);
		}
	}
}
