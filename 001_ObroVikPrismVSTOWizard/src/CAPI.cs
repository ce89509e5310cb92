/*
 * Declares the CryptoAPI and kernel32 entry points, constants and structures, grouped under
 * CAPIBase, together with three SafeHandle types. Each handle type frees its resource with its own
 * native call: the provider context, the certificate context or LocalAlloc memory. The structures
 * use sequential layout so their fields are marshaled in the order the native functions expect.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ObroVik.Prism.VSTO.Wizard
{
	/// <summary>
	/// CryptoAPI constants and structures used to create the self-signed certificate.
	/// </summary>
	internal class CAPIBase
	{
		internal const uint CRYPT_NEWKEYSET = 0x00000008;
		internal const uint CRYPT_DELETEKEYSET = 0x00000010;
		internal const uint CRYPT_MACHINE_KEYSET = 0x00000020;
		internal const uint CRYPT_EXPORTABLE = 0x00000001;
		internal const uint CRYPT_MACHINE_DEFAULT = 0x00000001;
		/// <summary>
		/// The LocalAlloc flag for fixed, zero-filled memory.
		/// </summary>
		internal const uint LPTR = 0x0040;
		internal const string szOID_ENHANCED_KEY_USAGE = "2.5.29.37";

		[StructLayout(LayoutKind.Sequential)]
		internal struct CRYPTOAPI_BLOB
		{
			internal uint cbData;
			internal IntPtr pbData;
		}

		/// <summary>
		/// CharSet.Unicode marshals the pwsz fields as wide strings.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		internal struct CRYPT_KEY_PROV_INFO
		{
			internal string pwszContainerName;
			internal string pwszProvName;
			internal uint dwProvType;
			internal uint dwFlags;
			internal uint cProvParam;
			internal IntPtr rgProvParam;
			internal uint dwKeySpec;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct CRYPT_ALGORITHM_IDENTIFIER
		{
			/// <summary>
			/// Object identifiers are passed as ANSI strings, hence LPStr.
			/// </summary>
			[MarshalAs(UnmanagedType.LPStr)]
			internal string pszObjId;
			internal CRYPTOAPI_BLOB Parameters;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_EXTENSION
		{
			[MarshalAs(UnmanagedType.LPStr)]
			internal string pszObjId;
			/// <summary>
			/// A bool field marshals as a 4-byte Win32 BOOL by default.
			/// </summary>
			internal bool fCritical;
			internal CRYPTOAPI_BLOB Value;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_EXTENSIONS
		{
			internal uint cExtensions;
			internal IntPtr rgExtension;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct SYSTEMTIME
		{
			internal ushort wYear;
			internal ushort wMonth;
			internal ushort wDayOfWeek;
			internal ushort wDay;
			internal ushort wHour;
			internal ushort wMinute;
			internal ushort wSecond;
			internal ushort wMilliseconds;
		}
	}

	internal class CAPISafe : CAPIBase
	{
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern bool CryptGetDefaultProvider(uint dwProvType, IntPtr pdwReserved, uint dwFlags,
			StringBuilder pszProvName, ref uint pcbProvName);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptGenKey(SafeCryptProvHandle hProv, uint Algid, uint dwFlags, ref SafeCryptProvHandle phKey);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptDestroyKey(SafeCryptProvHandle hKey);
	}

	internal class CAPIUnsafe : CAPIBase
	{
		/// <summary>
		/// Pointer parameters take memory the caller marshals, so each structure can be given or
		/// left as IntPtr.Zero.
		/// </summary>
		[DllImport("crypt32.dll", SetLastError = true)]
		internal static extern SafeCertContextHandle CertCreateSelfSignCertificate(SafeCryptProvHandle hProv,
			IntPtr pSubjectIssuerBlob, uint dwFlags, IntPtr pKeyProvInfo, IntPtr pSignatureAlgorithm,
			IntPtr pStartTime, IntPtr pEndTime, IntPtr pExtensions);
	}

	internal class CAPI : CAPIBase
	{
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern bool CryptAcquireContext(ref SafeCryptProvHandle hCryptProv, string pszContainer,
			string pszProvider, uint dwProvType, uint dwFlags);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern SafeLocalAllocHandle LocalAlloc(uint uFlags, uint sizetdwBytes);
	}

	internal sealed class SafeCryptProvHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		/// <summary>
		/// The private parameterless constructor lets the marshaler create the handle for a return
		/// value; true means the handle owns the native resource.
		/// </summary>
		private SafeCryptProvHandle() : base(true)
		{
		}

		internal static SafeCryptProvHandle InvalidHandle
		{
			// A new instance holds handle 0, which this base class treats as invalid, so
			// ReleaseHandle is never called for it; it serves as the starting value for ref
			// parameters.
			get { return new SafeCryptProvHandle(); }
		}

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool CryptReleaseContext(IntPtr hCryptProv, uint dwFlags);

		protected override bool ReleaseHandle()
		{
			return CryptReleaseContext(handle, 0);
		}
	}

	internal sealed class SafeCertContextHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		private SafeCertContextHandle() : base(true)
		{
		}

		internal static SafeCertContextHandle InvalidHandle
		{
			get { return new SafeCertContextHandle(); }
		}

		[DllImport("crypt32.dll", SetLastError = true)]
		private static extern bool CertFreeCertificateContext(IntPtr pCertContext);

		protected override bool ReleaseHandle()
		{
			return CertFreeCertificateContext(handle);
		}
	}

	internal sealed class SafeLocalAllocHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		private SafeLocalAllocHandle() : base(true)
		{
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern IntPtr LocalFree(IntPtr handle);

		protected override bool ReleaseHandle()
		{
			// LocalFree returns NULL on success, so comparing with IntPtr.Zero gives true when the
			// memory was freed.
			return LocalFree(handle) == IntPtr.Zero;
		}
	}
}
