using System;
using Microsoft.VisualStudio.Shell.Interop;
using OLECMD = Microsoft.VisualStudio.OLE.Interop.OLECMD;
using IOleCommandTarget = Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace ObroVik.Prism.VSTO.Wizard
{
	/// <summary>
	/// The package as Visual Studio sees it. Visual Studio sites the package (SetSite), which then
	/// initializes itself, routes its commands (IOleCommandTarget) and closes it. Derived packages
	/// override the protected members.
	/// </summary>
	[OBDELIXPackageRegistration]
	public abstract class VSPackage : IVsPackage, IOleCommandTarget, IDisposable
	{
		private IOleServiceProvider site;

		/// <summary>
		/// Answers IOleServiceProvider with the site Visual Studio gave the package.
		/// </summary>
		public object GetService(Type serviceType)
		{
			if (serviceType == typeof(IOleServiceProvider))
				return site;
			return null;
		}

		/// <summary>
		/// Called once the package is sited.
		/// </summary>
		protected virtual void Initialize()
		{
		}

		protected abstract int QueryStatus(ref Guid guidCmdGroup, uint cmds, OLECMD[] prgCmds, IntPtr pCmdText);

		protected abstract int Exec(ref Guid guidCmdGroup, uint cmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut);

		protected abstract void ResetDefaults(uint flags);

		protected abstract int CreateTool(ref Guid guidPersistenceSlot);

		protected abstract bool QueryClose();

		protected virtual void Dispose(bool disposing)
		{
			site = null;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#region IVsPackage

		int IVsPackage.SetSite(IOleServiceProvider psp)
		{
			site = psp;
			if (site != null)
				Initialize();
			return 0;
		}

		int IVsPackage.QueryClose(out int pfCanClose)
		{
			pfCanClose = QueryClose() ? 1 : 0;
			return 0;
		}

		int IVsPackage.Close()
		{
			Dispose();
			return 0;
		}

		int IVsPackage.GetAutomationObject(string pszPropName, out object ppDisp)
		{
			ppDisp = null;
			return unchecked((int)0x80004001);
		}

		int IVsPackage.CreateTool(ref Guid rguidPersistenceSlot)
		{
			return CreateTool(ref rguidPersistenceSlot);
		}

		int IVsPackage.ResetDefaults(uint grfFlags)
		{
			ResetDefaults(grfFlags);
			return 0;
		}

		int IVsPackage.GetPropertyPage(ref Guid rguidPage, VSPROPSHEETPAGE[] ppage)
		{
			return unchecked((int)0x80004001);
		}

		#endregion

		#region IOleCommandTarget

		int IOleCommandTarget.QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
		{
			return QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
		}

		int IOleCommandTarget.Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			return Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
		}

		#endregion
	}

	/// <summary>
	/// The command set of the package's menu resource.
	/// </summary>
	public static class GuidList
	{
		public static readonly Guid guidVSTOPackageCmdSet = new Guid("8A6B4E52-3F0D-4C1B-9E27-5D7C2A91B6F3");
	}
}
