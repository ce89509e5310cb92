/*
 * Runs the install or uninstall and returns exit code 0, or 1 when anything throws; the error then
 * goes to a dialog or to standard error.
 */
using System;
using System.Windows.Forms;

namespace ObroVik.Deployment
{
	/// <summary>
	/// ObroVik.Deployment.exe /install=&lt;manifest&gt; | /uninstall=&lt;manifest&gt; [/displayerrors=1]
	/// </summary>
	internal static class Program
	{
		[STAThread]
		private static int Main(string[] args)
		{
			Mode mode = Mode.Install;
			bool displayErrors = false;
			try
			{
				// Both are passed by ref so that values Run sets before it throws still decide how
				// the error is shown.
				new VSTOLoaderSupport().Run(args, ref mode, ref displayErrors);
				return 0;
			}
			catch (Exception ex)
			{
				if (displayErrors)
					OBDELIXExceptionManager.ShowDialog("The add-in registration fails.", ex.Message, ex, MessageBoxButtons.OK, MessageBoxIcon.Hand, OBDELIXExceptionManager.UserErrorDefaultButton.Default);
				else
					Console.Error.WriteLine(ex.Message);
				return 1;
			}
		}
	}
}
