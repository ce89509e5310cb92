/*
 * Reads a built add-in assembly inside a separate application domain and either prepares its
 * registration or reports facts about it. RegisterPrimaryOutput takes the Office host from the
 * interop assemblies the add-in references. With CAS it swaps the add-in's security policy.
 * Without CAS it deletes other add-in registry keys whose manifest sits in the same folder as this
 * add-in's manifest. ExaminePrimaryOutput returns the assembly's identity, product, company and
 * add-in kind through ref parameters. When asked, it also gathers dependency paths by recursing
 * through ScanDependencies, which records visited names in checkList. Both public methods return
 * failures as a value instead of throwing them.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Globalization;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ObroVik.Prism.VSTO.Wizard
{
    /// <summary>
    /// The class derives from MarshalByRefObject, so a caller in another domain works through a
    /// proxy. The loaded add-in assembly therefore stays in this object's domain, and ref arguments
    /// are copied back to the caller when a call returns.
    /// </summary>
    internal class OBDELIXPrimaryOutput : MarshalByRefObject
	{
		private CultureInfo wizardLocalization = CultureInfo.InvariantCulture;
		private MainWindow mainWindow = null;
		/// <summary>
		/// Holds the name and location of each assembly that ScanDependencies has already walked.
		/// It lives as long as the instance and is never cleared, so it stops a reference cycle
		/// from recursing forever. A second scan on the same instance does not walk those
		/// assemblies again.
		/// </summary>
		private SortedList checkList = new SortedList();

		public OBDELIXPrimaryOutput()
		{
		}

		/// <summary>
		/// Wraps the owner window handle in MainWindow and keeps it in mainWindow.
		/// </summary>
		public void SetHandle(int handle)
		{
			mainWindow = new MainWindow(handle);
		}

		/// <summary>
		/// Compares ignoring case under the invariant culture and returns true only when
		/// String.Compare gives 0.
		/// </summary>
		private bool CompareOBDELIXStrings(string str1, string str2)
		{
			if (String.Compare(str1, str2, true, wizardLocalization) == 0) return true;
			return false;
		}

		/// <summary>
		/// Cleans the stale registry keys of the primary output assembly and sets up its security policy
		/// </summary>
		public Exception RegisterPrimaryOutput(string primaryOutput, int opMode, bool useCasPol)
		{
            Assembly anAssembly = null;
            Exception ex = null;
			// The host stays ohaUnknown when no referenced assembly matches. In that case none of
			// the registry or policy work below runs, and the method returns null.
			OBDELIXOfficeHostApp ohAppType = OBDELIXOfficeHostApp.ohaUnknown;

			try
			{
				//*-</Check Primary output name Patch#1---->*
				//*<Primary output file name and Primary output assembly name may be not equal>
				anAssembly = Assembly.LoadFrom(primaryOutput);
				if (anAssembly != null)
				{
					object[] attributes; 
					attributes = anAssembly.GetCustomAttributes(typeof(GuidAttribute),false);
					// An assembly without a GuidAttribute is skipped completely, and the method
					// returns null. For a Guid value of "1a2b-..." and an assembly named MyAddin,
					// the key built below is "{1A2B-...} MyAddin", and it serves as the CAS policy
					// name.
					if (attributes.Length > 0)
					{
						String FN = anAssembly.GetName().Name;
						String ID = "{" + (attributes[0] as GuidAttribute).Value.ToUpper() + "}";

						//*-----</Check Primary output name Patch#3>------*
						//*<Create a Primary Output Reference Key>
						string PrimaryOutputReferenceKey = ID + " " + anAssembly.GetName().Name;
                        //*-----</Check Primary output name Patch#3>------*

						//*-----</Check Primary output name Patch#1>------*


					    //*-----</Check Folders Patch>-----*
						//*<Investigate if primary output depends on office interop assemblies>
						AssemblyName[] interopAssemblies = anAssembly.GetReferencedAssemblies();
						// The host comes from the first reference, in GetReferencedAssemblies
						// order, that matches one of the listed interop names. The break means
						// that later interop references never change it.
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
                                try
                                {
                                    // Errors from removing the policy are swallowed, so the
                                    // removal step cannot stop the policy from being added below.
                                    // The AddSecurityPolicy call, however, is not guarded.
                                    CaspolSecurityPolicyCreator.RemoveSecurityPolicy(false, PrimaryOutputReferenceKey);
                                }
                                catch
                                {
                                // CAS not supported
                                }
                            }
                            else
                            {
                                //*-----</Patch#8---->*
                                //*<Clean the previously installed and incorrect assembly folder>
                                string thePath = String.Empty;
                                // Reads this add-in's own Manifest value and turns it into a
                                // folder. For example, "C:\Out\A.vsto|vstolocal" loses its suffix
                                // and becomes "C:\Out".
                                using (OBDELIXRegistry hkcu = OBDELIXRegistry.CurrentUser.OpenKey(NativeMethods.GetVSTORegKey(ohAppType, FN), false))
                                {
                                    if (hkcu.CurrentKey != null)
                                    {
                                        thePath = (String)hkcu.CurrentKey.GetValue("Manifest", String.Empty);
                                        if (!String.IsNullOrEmpty(thePath))
                                        {
                                            thePath = thePath.Replace("|vstolocal", String.Empty);
                                            thePath = Path.GetDirectoryName(thePath);
                                        }
                                    }
                                }

                                // When this add-in has no key or no Manifest value, thePath stays
                                // empty and no other key is touched.
                                if (!String.IsNullOrEmpty(thePath))
                                {
                                    string testPath;
                                    ArrayList keysToDel = new ArrayList();
                                    using (OBDELIXRegistry hkcu = OBDELIXRegistry.CurrentUser.OpenKey(NativeMethods.GetVSTORegKey(ohAppType, String.Empty), false))
                                    {
                                        if (hkcu.CurrentKey != null)
                                        {
                                            // Goes through every add-in key under the host and
                                            // skips the one named like this assembly. Any other
                                            // key whose manifest folder compares equal to thePath
                                            // is queued for deletion.
                                            String[] AllVSTOKeys = hkcu.CurrentKey.GetSubKeyNames();
                                            for (int i = 0; i < AllVSTOKeys.Length; i++)
                                            {
                                                if (!NativeMethods.CompareOBDELIXStrings(AllVSTOKeys[i], FN))
                                                {
                                                    using (OBDELIXRegistry anotherVSTO = OBDELIXRegistry.CurrentUser.OpenKey(NativeMethods.GetVSTORegKey(ohAppType, AllVSTOKeys[i]), false))
                                                    {
                                                        if (anotherVSTO.CurrentKey != null)
                                                        {
                                                            testPath = (String)anotherVSTO.CurrentKey.GetValue("Manifest", String.Empty);
                                                            if (!String.IsNullOrEmpty(testPath))
                                                            {
                                                                testPath = testPath.Replace("|vstolocal", String.Empty);
                                                                testPath = Path.GetDirectoryName(testPath);
                                                                if (NativeMethods.CompareOBDELIXStrings(testPath, thePath))
                                                                {
                                                                    keysToDel.Add(AllVSTOKeys[i]);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // Deletion comes after the listing pass has finished. Each
                                    // delete reopens the parent key with true, whereas the listing
                                    // used false, and passing false to DeleteSubKey means a key
                                    // that is already gone is not an error.
                                    if (keysToDel.Count > 0)
                                    {
                                        for (int i = 0; i < keysToDel.Count; i++)
                                        {
                                            using (OBDELIXRegistry hkcu = OBDELIXRegistry.CurrentUser.OpenKey(NativeMethods.GetVSTORegKey(ohAppType, String.Empty), true))
                                            {
                                                if (hkcu.CurrentKey != null)
                                                {
                                                    hkcu.CurrentKey.DeleteSubKey((string)keysToDel[i], false);
                                                }
                                            }
                                        }
                                    }
                                }
                                //*-----</Patch#8>-----*
                            }

                            // Only opMode 1 together with useCasPol adds a policy. Without CAS the
                            // mode has no effect here.
                            if (opMode == 1)
                            {
                                if (useCasPol)
                                {
                                    CaspolSecurityPolicyCreator.AddSecurityPolicy(false, PrimaryOutputReferenceKey,
                                        anAssembly.GetName().Name + " - code group.",
                                        primaryOutput,
                                        Path.GetFileNameWithoutExtension(primaryOutput),
                                        Path.GetFileName(primaryOutput) + " - code group.");
                                }
							}
                           
						}
					}	
						
				}
				//*-----</Check Primary output name Patch#1>------*

			}
            catch (Exception exx)
			{
				// Only the message survives, since the type, stack trace and inner exception are
				// dropped. The exception is returned rather than thrown, so the caller decides
				// whether to raise it.
				ex = new Exception(exx.Message);
			}
			finally
			{
				anAssembly = null;
			}
			return ex;
        }


        /// <summary>
        /// Collects the assembly information and determines which Office Host App is used - Outlook or Excel or Word or PowerPoint or Visio or InfoPath.
        /// </summary>
        public Exception ExaminePrimaryOutput(bool scanDependencies, string assemblyfile, 
			ref string processor, ref string version, ref string publicToken, ref string culture,
            ref string dependencies, ref string appName, ref string publisher, ref int apps)
        {
            // Every out value is written onto the caller's ref variables. publicToken and
            // dependencies are extended, not replaced, so the caller's starting text stays in
            // front. Any load or reflection failure, including from GetTypes, is returned as an
            // exception carrying only the message.
            Exception ex = null;
            Assembly anAssembly = null;

            try
            {
                anAssembly = Assembly.LoadFrom(assemblyfile);
                if (anAssembly != null)
                {
                    // The ProcessorArchitecture enum name, such as "MSIL" or "X86".
                    processor = anAssembly.GetName().ProcessorArchitecture.ToString();
                    version = anAssembly.GetName().Version.ToString(4);

                    byte[] tokenBytes = anAssembly.GetName().GetPublicKeyToken();
                    // Each byte becomes two lowercase hex digits: 0x0a gives "0a" and 0xb7 gives
                    // "b7". An unsigned assembly has an empty token, which adds nothing.
                    for (int i = 0; i < tokenBytes.Length; i++)
                    {
                        if (tokenBytes[i] > 0x0f)
                            publicToken = publicToken + tokenBytes[i].ToString("x");
                        else
                            publicToken = publicToken + "0" + tokenBytes[i].ToString("x");
                    }

                    // An empty culture name means an invariant assembly, and it is reported as
                    // "neutral".
                    culture = anAssembly.GetName().CultureInfo.Name;
                    if (String.IsNullOrEmpty(culture))
                        culture = "neutral";

                    object[] attributes;
                    attributes = anAssembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                    // When the attribute is missing, appName, and publisher below, keep the value
                    // the caller passed in.
                    if (attributes.Length > 0)
                    {
                        if (attributes[0] is AssemblyProductAttribute)
                        {
                            appName = (attributes[0] as AssemblyProductAttribute).Product;
                        }
                    }

                    attributes = anAssembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                    if (attributes.Length > 0)
                    {
                        if (attributes[0] is AssemblyCompanyAttribute)
                        {
                            publisher = (attributes[0] as AssemblyCompanyAttribute).Company;
                        }
                    }


                    //----</Patch#8>---->
                    //<Main Idea: Determine the Add-in (sub)Type> by the base class of the add-in module
                    Type[] typeArr = anAssembly.GetTypes();
                    Type curType;
                    String baseType;
                    // The loop stops as soon as apps is non-zero. If the caller passes a non-zero
                    // apps, it ends at the first class that has a base type, and that value can be
                    // left unchanged.
                    for (int i = 0; i < typeArr.Length; i++)
                    {
                        curType = typeArr[i];
                        if (curType.IsClass)
                        {
                            // Only the direct base class is compared, so a class deriving from a
                            // subclass of OBDELIXExcelAddin does not count. The first class that
                            // matches sets apps: 1 Excel, 2 Word, 4 Outlook, 8 PowerPoint, 256
                            // Visio, 1024 InfoPath.
                            if (curType.BaseType == null) continue;
                            baseType = curType.BaseType.FullName;
                            if (NativeMethods.CompareOBDELIXStrings(baseType, "ObroVik.VSTO.OBDELIXOutlookAddin") || NativeMethods.CompareOBDELIXStrings(baseType, "ObroVik.VSTO.OBDELIXOutlookModule"))
                                apps = 4;
                            else if (NativeMethods.CompareOBDELIXStrings(baseType, "ObroVik.VSTO.OBDELIXExcelAddin"))
                                apps = 1;
                            else if (NativeMethods.CompareOBDELIXStrings(baseType, "ObroVik.VSTO.OBDELIXWordAddin"))
                                apps = 2;
                            else if (NativeMethods.CompareOBDELIXStrings(baseType, "ObroVik.VSTO.OBDELIXPowerPointAddin"))
                                apps = 8;
                            else if (NativeMethods.CompareOBDELIXStrings(baseType, "ObroVik.VSTO.OBDELIXVisioAddin"))
                                apps = 256;
                            else if (NativeMethods.CompareOBDELIXStrings(baseType, "ObroVik.VSTO.OBDELIXInfoPathAddin"))
                                apps = 1024;

                            if (apps != 0)
                            {
                                break;
                            }
                        }
                    }
                    //----</Patch#8>----->
	

                    if (scanDependencies)
                    {
                        // The list is keyed by assembly name, so the result is sorted by name and
                        // holds each name once. For {Foo: C:\x\Foo.dll, Bar: C:\x\Bar.dll},
                        // dependencies becomes "C:\x\Bar.dll;C:\x\Foo.dll".
                        SortedList dpnList = new SortedList();

                        AssemblyName[] interopAssemblies = anAssembly.GetReferencedAssemblies();
                        for (int i = 0; i < interopAssemblies.Length; i++)
                        {
                            ScanDependencies(interopAssemblies[i], dpnList);
                        }

                        for (int i = 0; i < dpnList.Count; i++)
                        {
                            // The separator goes in only once dependencies is non-empty, so a call
                            // that starts from an empty string has no leading ";".
                            if (dependencies != String.Empty)
                                dependencies = dependencies + ";";
                            dependencies = dependencies + dpnList.GetValueList()[i];
                        }
                    }
                }
            }
            catch (Exception exx)
            {
                ex = new Exception(exx.Message);
            }
            finally
            {
                anAssembly = null;
            }
			return ex;
        }

        /// <summary>
        /// Adds the assembly's location to dpnList when it counts as a dependency. It then recurses
        /// into its references unless its company names Microsoft, and checkList ensures each name
        /// is walked only once.
        /// </summary>
        private void ScanDependencies(AssemblyName assembly, SortedList dpnList)
        {
            bool isMicrosoft = false;
            object[] attributes = null;

            // Loads by full name into this object's domain, so the lookup follows that domain's
            // probing rules.
            Assembly anAssembly = AppDomain.CurrentDomain.Load(assembly.FullName);
            if (anAssembly != null)
            {
                // An assembly in the GAC counts only if one of its attributes, read in array
                // order, marks it. A PrimaryInteropAssemblyAttribute seen before a Microsoft
                // company still adds it, even though that assembly is then not walked. A GAC
                // assembly with neither attribute is not listed, but its references are still
                // scanned.
                if (anAssembly.GlobalAssemblyCache)
                {
                    attributes = anAssembly.GetCustomAttributes(false);
                    for (int i = 0; i < attributes.Length; i++)
                    {
                        if (attributes[i] is PrimaryInteropAssemblyAttribute)
                        {
                            if (!dpnList.ContainsKey(anAssembly.GetName().Name))
                                dpnList[anAssembly.GetName().Name] = anAssembly.Location;
                        }
                        else if (attributes[i] is AssemblyCompanyAttribute)
                        {
                            // When IndexOfOBDELIXString finds "Microsoft" in the company, the assembly
                            // is not walked into, and its references are not scanned.
                            if (NativeMethods.IndexOfOBDELIXString((attributes[i] as AssemblyCompanyAttribute).Company, "Microsoft") == -1)
                            {
                                if (!dpnList.ContainsKey(anAssembly.GetName().Name))
                                    dpnList[anAssembly.GetName().Name] = anAssembly.Location;
                            }
                            else
                            {
                                isMicrosoft = true;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // An assembly outside the GAC is always listed.
                    if (!dpnList.ContainsKey(anAssembly.GetName().Name))
                        dpnList[anAssembly.GetName().Name] = anAssembly.Location;
                }
            }

            // The recursion is guarded by name in checkList, so a name that was already visited is
            // not walked again, even through another path.
            if (!isMicrosoft)
            {
                if (!checkList.ContainsKey(anAssembly.GetName().Name))
                {
                    checkList[anAssembly.GetName().Name] = anAssembly.Location;
                    AssemblyName[] assemblyList = anAssembly.GetReferencedAssemblies();
                    for (int i = 0; i < assemblyList.Length; i++)
                    {
                        ScanDependencies(assemblyList[i], dpnList);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps an integer window handle as an IWin32Window, which is what WinForms dialogs accept
        /// as an owner. The handle is converted to an IntPtr on each read.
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
