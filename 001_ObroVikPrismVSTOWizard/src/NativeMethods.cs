using System;
using System.Globalization;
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
