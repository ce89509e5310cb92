/*
 * Produces signing material for a new project. CreateSNKFile runs an external strong-name tool to
 * write a key file named after the project into the project folder, and reports failures through
 * NativeMethods.DoError instead of throwing. CreateCertificate uses CryptoAPI to make a
 * self-signed code-signing certificate and returns it as PFX bytes, throwing
 * CryptographicException on failure. It first opens or creates the key container named in
 * CspParameters and generates a key there. It then builds the unmanaged structures the signing
 * call needs, frees them, exports the result and deletes the container.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using EnvDTE;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms.VisualStyles;

namespace ObroVik.Prism.VSTO.Wizard {
	public partial class ADXVSTOWizard : IDTWizard, IWin32Window
	{
		#region Certificate
		/// <summary>
		/// Runs snPath with "-k" and a quoted target path, then waits for it to exit. For example,
		/// project "Foo" in C:\P gives -k "C:\P\Foo.snk". The tool's exit code is not checked.
		/// </summary>
		private void CreateSNKFile(string snPath, string projectLocation, string projectName) {
			System.Diagnostics.Process proc = null;
			try
			{
				proc = new System.Diagnostics.Process();
				proc.StartInfo.FileName = snPath;
				proc.StartInfo.Arguments = "-k \"" + Path.Combine(projectLocation, projectName + ".snk") + "\"";
				// Shell execution requires RedirectStandardOutput to stay false, so no tool output
				// is captured.
				proc.StartInfo.UseShellExecute = true;
				proc.StartInfo.RedirectStandardOutput = false;
				proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				proc.Start();
				proc.WaitForExit();
			}
			catch (Exception exc) {
				NativeMethods.DoError(this, exc);
			}
			finally {
				// proc stays null only if the Process constructor itself threw.
				if (proc != null) {
					proc.Close();
					proc.Dispose();
				}
			}
		}
		private byte[] CreateCertificate(CspParameters parameters) {
			//http://msdn.microsoft.com/en-us/library/aa382384%28VS.85%29.aspx
			SafeCertContextHandle certHandle = SafeCertContextHandle.InvalidHandle;
			SafeCryptProvHandle hProv = SafeCryptProvHandle.InvalidHandle;
			uint options = 0;
			// The machine-store choice is kept in options so that opening, creating and deleting
			// the container all use the same key store.
			if ((parameters.Flags & CspProviderFlags.UseMachineKeyStore) != 0) {
				options |= CAPIBase.CRYPT_MACHINE_KEYSET;
			}

			uint pdwProvType = 0;
			// The first call passes a null buffer, so pdwProvType receives the needed name length.
			// The second call fills a builder sized one larger. Any ProviderName the caller set is
			// replaced by the machine default full RSA provider.
			bool success = CAPISafe.CryptGetDefaultProvider(1u /* PROV_RSA_FULL */, IntPtr.Zero,
									CAPIBase.CRYPT_MACHINE_DEFAULT,  null, ref pdwProvType);
			if (success) {
				StringBuilder pszProvName = new StringBuilder();
				pszProvName.Capacity = (int)pdwProvType + 1;
				success = CAPISafe.CryptGetDefaultProvider(1u /* PROV_RSA_FULL */, IntPtr.Zero, CAPIBase.CRYPT_MACHINE_DEFAULT,
															pszProvName, ref pdwProvType);
				parameters.ProviderName = pszProvName.ToString();
			}

			if (success) {
				success = CAPI.CryptAcquireContext(ref hProv, parameters.KeyContainerName, parameters.ProviderName, (uint)parameters.ProviderType, options);
			}
			// Reached when opening an existing container fails or the provider query failed. It
			// retries with CRYPT_NEWKEYSET to create the container.
			if (!success) {
				success = CAPI.CryptAcquireContext(ref hProv, parameters.KeyContainerName, parameters.ProviderName, (uint)parameters.ProviderType, options | CAPIBase.CRYPT_NEWKEYSET);
			}
			if (!success) {
				// attempt to create key container failed
				throw new CryptographicException(Marshal.GetLastWin32Error());
			}

			SafeCryptProvHandle tmpKeyHandle = SafeCryptProvHandle.InvalidHandle;
			// The key stays in the container after its handle is destroyed. The certificate later
			// finds it through the provider info built below.
			success = CAPISafe.CryptGenKey(hProv, (uint)parameters.KeyNumber, /* exportable key */ CAPIBase.CRYPT_EXPORTABLE, ref tmpKeyHandle);
			if (!success) {
				// key generation failed
				throw new CryptographicException(Marshal.GetLastWin32Error());
			}
			CAPISafe.CryptDestroyKey(tmpKeyHandle);

			CAPIBase.CRYPT_KEY_PROV_INFO kiProvInfo = new CAPIBase.CRYPT_KEY_PROV_INFO();
			kiProvInfo.pwszProvName = parameters.ProviderName;
			kiProvInfo.pwszContainerName = parameters.KeyContainerName;
			kiProvInfo.dwProvType = (uint)parameters.ProviderType;
			kiProvInfo.dwKeySpec = (uint)parameters.KeyNumber;
			// Mirrors the machine-store flag so the certificate's key link points at the same
			// store as the container.
			kiProvInfo.dwFlags = (uint)((parameters.Flags & CspProviderFlags.UseMachineKeyStore) == CspProviderFlags.UseMachineKeyStore ? CAPIBase.CRYPT_MACHINE_KEYSET : 0);

			// http://www.pinvoke.net/default.aspx/crypt32.CertCreateSelfSignCertificate
			SafeLocalAllocHandle kiProvInfoHandle = CAPI.LocalAlloc(CAPIBase.LPTR, (uint)Marshal.SizeOf(typeof(CAPIBase.CRYPT_KEY_PROV_INFO)));
			// The certificate call takes pointers, so the struct is copied into zero-initialised
			// local memory. Its strings are marshalled as unmanaged copies, which DestroyStructure
			// releases further down.
			Marshal.StructureToPtr(kiProvInfo, kiProvInfoHandle.DangerousGetHandle(), false);

			//http://msdn.microsoft.com/en-us/library/aa381133.aspx
			//http://msdn.microsoft.com/en-us/library/aa381134.aspx
			CAPIBase.CRYPT_ALGORITHM_IDENTIFIER signatureAlgorithm = new CAPIBase.CRYPT_ALGORITHM_IDENTIFIER();
			signatureAlgorithm.pszObjId = "1.3.14.3.2.29"; // szOID_OIWSEC_sha1RSASign

			SafeLocalAllocHandle pSignatureAlgorithm = CAPI.LocalAlloc(CAPIBase.LPTR, (uint)Marshal.SizeOf(typeof(CAPIBase.CRYPT_ALGORITHM_IDENTIFIER)));
			Marshal.StructureToPtr(signatureAlgorithm, pSignatureAlgorithm.DangerousGetHandle(), false);

			//http://msdn.microsoft.com/en-us/library/aa378132.aspx
			Oid oidEnhancedKeyUsage = new Oid("1.3.6.1.5.5.7.3.3"); // szOID_PKIX_KP_CODE_SIGNING
			OidCollection oids = new OidCollection();
			oids.Add(oidEnhancedKeyUsage);
			X509EnhancedKeyUsageExtension usage = new X509EnhancedKeyUsageExtension(oids, false);
			//http://msdn.microsoft.com/en-us/library/aa376075%28v=VS.100%29.aspx
			CAPIBase.CERT_EXTENSION extension = new CAPIBase.CERT_EXTENSION();
			extension.fCritical = usage.Critical;
			extension.pszObjId = usage.Oid.Value;
			// The DER-encoded usage value is copied into unmanaged memory because CERT_EXTENSION
			// holds only a pointer and length.
			extension.Value.cbData = (uint)usage.RawData.Length;
			extension.Value.pbData = Marshal.AllocHGlobal(usage.RawData.Length);
			Marshal.Copy(usage.RawData, 0, extension.Value.pbData, usage.RawData.Length);

			CAPIBase.CERT_EXTENSIONS extensions = new CAPIBase.CERT_EXTENSIONS();
			// Holds exactly one extension, the non-critical code-signing usage.
			extensions.cExtensions = 1;
			IntPtr pExtension = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CAPIBase.CERT_EXTENSION)));
			Marshal.StructureToPtr(extension, pExtension, false);
			extensions.rgExtension = pExtension;
			IntPtr pExtensions = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CAPIBase.CERT_EXTENSIONS)));   // sizeof(CERT_EXTENSIONS)
			Marshal.StructureToPtr(extensions, pExtensions, false);
			// expiration date
			CAPIBase.SYSTEMTIME endTime = new CAPIBase.SYSTEMTIME();
			endTime.wYear = 2039;
			endTime.wMonth = 1;
			endTime.wDay = 2;
			IntPtr pEndTime = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CAPIBase.SYSTEMTIME)));   // sizeof(SYSTEMTIME)
			Marshal.StructureToPtr(endTime, pEndTime, false);
			// The subject is "cn=" plus the container name, so container "MyAddin" gives
			// CN=MyAddin.
			X500DistinguishedName x500 = new X500DistinguishedName("cn=" + parameters.KeyContainerName);
			unsafe {
				// fixed pins the encoded name so the blob's pointer stays valid during the call.
				// The blob itself is a stack local, so its address is taken directly.
				fixed (byte* pSubjectName = x500.RawData) {
					CAPIBase.CRYPTOAPI_BLOB subjectNameBlob = new CAPIBase.CRYPTOAPI_BLOB();
					subjectNameBlob.cbData = (uint)x500.RawData.Length;
					subjectNameBlob.pbData = new IntPtr(pSubjectName);
					// IntPtr.Zero as the start time makes the certificate valid from the current
					// time.
					certHandle = CAPIUnsafe.CertCreateSelfSignCertificate(hProv, new IntPtr(&subjectNameBlob), 0, kiProvInfoHandle.DangerousGetHandle(), pSignatureAlgorithm.DangerousGetHandle(), IntPtr.Zero, pEndTime, pExtensions);
				}
			}

			// free resources
			Marshal.FreeHGlobal(pEndTime);
			Marshal.FreeHGlobal(pExtensions);
			Marshal.FreeHGlobal(pExtension);
			Marshal.FreeHGlobal(extension.Value.pbData);
			// The marshalled strings inside the struct must be released before the handle frees
			// the memory block.
			Marshal.DestroyStructure(kiProvInfoHandle.DangerousGetHandle(), typeof(CAPIBase.CRYPT_KEY_PROV_INFO));
			kiProvInfoHandle.Dispose();
			Marshal.DestroyStructure(pSignatureAlgorithm.DangerousGetHandle(), typeof(CAPIBase.CRYPT_ALGORITHM_IDENTIFIER));
			pSignatureAlgorithm.Dispose();

			// The buffers are freed before this check, so the error path throws only after
			// cleanup.
			if (certHandle == null || certHandle.IsInvalid) {
				// certificate creation failed
				throw new CryptographicException(Marshal.GetLastWin32Error());
			}
			X509Certificate2 cert = new X509Certificate2(certHandle.DangerousGetHandle());
			// Because the generated key is exportable and tied to the certificate, the exported
			// PFX carries the private key.
			byte[] result = new X509Certificate2Collection(cert).Export(X509ContentType.Pfx);
			certHandle.Dispose();
			// release key container
			if (!CAPI.CryptAcquireContext(ref hProv, parameters.KeyContainerName, parameters.ProviderName, (uint)parameters.ProviderType, options | CAPIBase.CRYPT_DELETEKEYSET)) {
				// release key container failed
				throw new CryptographicException(Marshal.GetLastWin32Error());
			}
			return result;
		}
		#endregion Certificate
	}
}
