// Stand-in for Microsoft.VisualStudio.Shell.ServiceProvider and VSConstants (package
// Microsoft.VisualStudio.Shell.Framework). The served ServiceProvider checks Visual Studio's UI
// thread through WPF and fails without Visual Studio, and VSConstants shares its assembly, so both
// are replaced here with the members the package calls.
using System;
using System.Runtime.InteropServices;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace Microsoft.VisualStudio
{
	public static class VSConstants
	{
		public const int S_OK = 0;
	}
}

namespace Microsoft.VisualStudio.Shell
{
	/// <summary>
	/// Asks a COM service provider for services by the GUID of their type.
	/// </summary>
	public class ServiceProvider : IServiceProvider, IDisposable
	{
		private static Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
		private IOleServiceProvider serviceProvider;

		public ServiceProvider(IOleServiceProvider sp)
		{
			serviceProvider = sp;
		}

		public object GetService(Type serviceType)
		{
			if (serviceProvider == null)
				return null;
			Guid service = serviceType.GUID;
			Guid iid = IID_IUnknown;
			IntPtr unknown;
			if (serviceProvider.QueryService(ref service, ref iid, out unknown) != VSConstants.S_OK || unknown == IntPtr.Zero)
				return null;
			try
			{
				return Marshal.GetObjectForIUnknown(unknown);
			}
			finally
			{
				Marshal.Release(unknown);
			}
		}

		public void Dispose()
		{
			serviceProvider = null;
		}
	}
}
