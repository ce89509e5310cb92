/*
 * Removes an add-in's registration from inside a separate application domain. UninstallControls
 * loads the add-in and picks the Office host from its interop references. With CAS it removes the
 * add-in's security policy; without CAS, for Outlook, it deletes form region values that point at
 * the add-in. In either mode it then deletes the add-in's key under the host. Failures come back
 * as a returned exception rather than a thrown one.
 */
using System;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ObroVik.Prism.VSTO.Wizard
{
	/// <summary>
	/// MarshalByRefObject lets a caller in another domain use this instance through a proxy, so the
	/// add-in assembly is loaded only into this instance's domain.
	/// </summary>
	internal class PrimaryOutput : MarshalByRefObject
	{
		private CultureInfo wizardLocalization = CultureInfo.InvariantCulture;
		private MainWindow mainWindow = null;

		public PrimaryOutput()
		{
		}

		public void SetHandle(int handle)
		{
			mainWindow = new MainWindow(handle);
		}

		/// <summary>
		/// Reads a whole file into a buffer sized to the file's length. The stream is closed in
		/// finally even when reading fails.
		/// </summary>
		private byte[] LoadFile(String filename)
		{
			FileStream fs = null;
			byte[] ABuf = null;
			try
			{
				fs = new FileStream(filename, FileMode.Open);
				ABuf = new byte[fs.Length];
				fs.Read(ABuf, 0, ABuf.Length);
			}
			finally
			{
				if (fs != null) fs.Close();
			}
			return ABuf;
		}

		private bool CompareOBDELIXStrings(string str1, string str2)
		{
			if (String.Compare(str1, str2, true, wizardLocalization) == 0) return true;
			return false;
		}

		/// <summary>
		/// Of the parameters, only primaryOutput and useCasPol affect the outcome. An assembly with
		/// no GuidAttribute, or no recognised interop reference, is left untouched, and the method
		/// returns null.
		/// </summary>
		public Exception UninstallControls(string primaryOutput, int opMode, string kind, 
            string configurationName, string projectFolder, AppDomain domain, bool useCasPol)
		{
			Assembly anAssembly = null;
			Exception ex = null;
			OBDELIXOfficeHostApp ohAppType = OBDELIXOfficeHostApp.ohaUnknown;

			try
			{
				//*-</Check Primary output name Patch#1---->*
				//*<Primary output file name and Primary output assembly name may be not equal>
				anAssembly = Assembly.LoadFrom(primaryOutput);
				if (anAssembly != null)
				{
					object[] attributes; 
					attributes = anAssembly.GetCustomAttributes(typeof(GuidAttribute), false);
					if (attributes.Length > 0)
					{
						String FN = anAssembly.GetName().Name;
						// For a Guid of "1a2b-..." and an assembly named MyAddin, the reference
						// key is "{1A2B-...} MyAddin". It is used only to name the CAS policy
						// being removed.
						String ID = "{" + (attributes[0] as GuidAttribute).Value.ToUpper() + "}";

						//*-----</Check Primary output name Patch#3>------*
						//*<Create a Primary Output Reference Key>
						string PrimaryOutputReferenceKey = ID + " " + anAssembly.GetName().Name;
						//*-----</Check Primary output name Patch#3>------*

						//*-----</Check Primary output name Patch#1>------*

				
						//*-----</Check Folders Patch>-----*
						//*<Investigate if primary output depends on office interop assemblies>
						AssemblyName[] interopAssemblies = anAssembly.GetReferencedAssemblies();
						// The host comes from the first matching reference in
						// GetReferencedAssemblies order, and the break stops the search.
						for (int i = 0; i < interopAssemblies.Length; i++)
						{
							if (NativeMethods.CompareOBDELIXStrings(interopAssemblies[i].Name, "Microsoft.Office.Interop.Outlook"))
							{
								ohAppType = OBDELIXOfficeHostApp.ohaOutlook;
								break;
							}
							else if (NativeMethods.CompareOBDELIXStrings(interopAssemblies[i].Name, "Microsoft.Office.Interop.Excel"))
							{
								ohAppType = OBDELIXOfficeHostApp.ohaExcel;
								break;
							}
							else if (NativeMethods.CompareOBDELIXStrings(interopAssemblies[i].Name, "Microsoft.Office.Interop.Word"))
							{
								ohAppType = OBDELIXOfficeHostApp.ohaWord;
								break;
							}
							else if (NativeMethods.CompareOBDELIXStrings(interopAssemblies[i].Name, "Microsoft.Office.Interop.PowerPoint"))
							{
								ohAppType = OBDELIXOfficeHostApp.ohaPowerPoint;
								break;
							}
							else if (NativeMethods.CompareOBDELIXStrings(interopAssemblies[i].Name, "Microsoft.Office.Interop.Visio"))
							{
								ohAppType = OBDELIXOfficeHostApp.ohaVisio;
								break;
							}
							else if (NativeMethods.CompareOBDELIXStrings(interopAssemblies[i].Name, "Microsoft.Office.Interop.InfoPath"))
							{
								ohAppType = OBDELIXOfficeHostApp.ohaInfoPath;
								break;
							}
							else if (NativeMethods.CompareOBDELIXStrings(interopAssemblies[i].Name, "Microsoft.Office.Interop.MSProject"))
							{
								ohAppType = OBDELIXOfficeHostApp.ohaProject;
								break;
							}
						}	
						//*-----</Check Folders Patch>-----*
						
						
						if(ohAppType != OBDELIXOfficeHostApp.ohaUnknown)
						{
                            //CAS Support
                            if (useCasPol)
                            {
                                // A failed policy removal is ignored, so the key deletion below
                                // still runs.
                                try
                                {
                                    CaspolSecurityPolicyCreator.RemoveSecurityPolicy(false, PrimaryOutputReferenceKey);
                                }
                                catch
                                {
                                    // CAS not supported
                                }
                            }
                            else
                            {
                                //*-----</Patch#2---->*
                                //*<Clean the Outlook FormRegions hive>
                                if (ohAppType == OBDELIXOfficeHostApp.ohaOutlook)
                                {
                                    // Walks every Outlook form region subkey and opens each one
                                    // with true, because matching values are deleted in place.
                                    using (OBDELIXRegistry hkcu = OBDELIXRegistry.CurrentUser.OpenKey("Software\\Microsoft\\Office\\Outlook\\FormRegions", false))
                                    {
                                        if (hkcu.CurrentKey != null)
                                        {
                                            String[] FormRegionKeys = hkcu.CurrentKey.GetSubKeyNames();
                                            for (int i = 0; i < FormRegionKeys.Length; i++)
                                            {
                                                using (OBDELIXRegistry frKey = OBDELIXRegistry.CurrentUser.OpenKey("Software\\Microsoft\\Office\\Outlook\\FormRegions\\" + FormRegionKeys[i], true))
                                                {
                                                    if (frKey.CurrentKey != null)
                                                    {
                                                        string[] ValueKeys = frKey.CurrentKey.GetValueNames();
                                                        for (int j = 0; j < ValueKeys.Length; j++)
                                                        {
                                                            string valueData = String.Empty;
                                                            // A value that is not a string makes the cast throw.
                                                            // The value is then treated as empty and skipped
                                                            // rather than ending the whole scan.
                                                            try
                                                            {
                                                                valueData = (String)frKey.CurrentKey.GetValue(ValueKeys[j], String.Empty);
                                                            }
                                                            catch
                                                            {
                                                            }

                                                            if (valueData != null && valueData != String.Empty)
                                                            {
                                                                // A value is removed only if its data equals "="
                                                                // followed by the assembly name. For MyAddin, data
                                                                // "=MyAddin" is deleted and "=Other" is kept.
                                                                if (NativeMethods.CompareOBDELIXStrings(valueData, ("=" + FN)))
                                                                {
                                                                    frKey.CurrentKey.DeleteValue(ValueKeys[j], false);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                //*-----</Patch#2>------*
                            }

                            // Runs in both CAS and non-CAS mode. Passing false to DeleteSubKey
                            // means an add-in key that is already missing is not an error.
                            using (OBDELIXRegistry hkcu = OBDELIXRegistry.CurrentUser.OpenKey(NativeMethods.GetVSTORegKey(ohAppType, String.Empty), true))
							{
								if (hkcu.CurrentKey != null)
								{
									hkcu.CurrentKey.DeleteSubKey(FN, false);
								}
							}
						}

					}
				}
				//*-</Check Primary output name Patch#1>------*

			}
			catch (Exception exx)
			{
				// Only the message is kept. The caller in the other domain rethrows what is
				// returned.
				ex = new Exception(exx.Message);
			}
			finally
			{
				anAssembly = null;
			}
			return ex;
		}

		/// <summary>
		/// Wraps an integer window handle as an IWin32Window and converts it to an IntPtr on each
		/// read.
		/// </summary>
		class MainWindow : IWin32Window
		{
			private int handle = 0;
			public MainWindow(int handle)
			{
				this.handle = handle;
			}

			public IntPtr Handle
			{
				get
				{
					return new IntPtr(this.handle);
				}
			}
		}
	}
}
