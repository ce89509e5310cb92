/*
 * Runs as a development-environment wizard. Execute receives the DTE object, a context array and a
 * custom-parameter array, and branches on the wizard-type GUID in contextParams[0]. One branch
 * checks prerequisites in the registry, validates the name and hands off to NewProject. The other
 * finds the target project, dispatches on its kind GUID to a language-specific AddItemTo… method,
 * then updates the setup project. Both branches save the solution on success. Execute first stores
 * the application and project items in fields, and later helpers such as IsModuleExists and Handle
 * read them, so Execute must run before those helpers.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.IO;
using EnvDTE;
using System.Windows.Forms;
// ReSharper disable RedundantNameQualifier

namespace ObroVik.Prism.VSTO.Wizard
{
	#region GUIDs

	[Guid("6499826E-95EE-4ab6-9717-972D4E1347A1"), ProgId("ADXNET.Prism.ADXVSTOWizard")]
	#endregion
	public partial class ADXVSTOWizard : IDTWizard, IWin32Window
	{
		/// <summary>
		/// Set from the Application argument at the start of Execute; Handle and every
		/// registry-root lookup cast it to _DTE and would fail before Execute has run.
		/// </summary>
		private DTE             application;
		/// <summary>
		/// Shared state: Execute assigns this in the add-item branch, possibly replacing it with
		/// the matching project's items, and IsModuleExists reads its ContainingProject instead of
		/// taking a parameter.
		/// </summary>
		private ProjectItems    projectItems;
		private object[]        activeContext;
		/// <summary>
		/// Holds the owner window handle truncated to a 32-bit integer through IntPtr.ToInt32.
		/// </summary>
		private int             owner;

		/// <summary>
		/// Becomes true only when customParams[2], trimmed, matches "WIZARD_UI = TRUE" under
		/// CompareOBDELIXStrings; otherwise it keeps its false default.
		/// </summary>
		private bool            wizard_UI             = false;
		/// <summary>
		/// Filled through the ref argument of IsOfficeInstalled with the numeric suffix of the last
		/// CurVer value it parsed, for example "12".
		/// </summary>
		private string          officeVersion         = string.Empty;
		/// <summary>
		/// Taken from contextParams[7], and only in the project branch after both prerequisite
		/// checks pass.
		/// </summary>
		private string          runtimeVersion        = string.Empty;

		/// <summary>
		/// Created fresh on every Execute call from this type's resources; null until then.
		/// </summary>
		private ResourceManager resources            = null;
		private CultureInfo     wizardLocalization   = CultureInfo.InvariantCulture;


		#region Contractor
		public ADXVSTOWizard()
		{
		}
		#endregion

		#region IDTWizard Members
		public void Execute(object Application, IntPtr hwndOwner, ref object[] contextParams, ref object[] customParams, ref wizardResult retval)
		{
			application   = (DTE)Application;
			activeContext = contextParams;
			// ToInt32 throws OverflowException on a 64-bit process when the handle value does not
			// fit in 32 bits.
			owner         = hwndOwner.ToInt32();
			
			string wizardType = (string)contextParams[0];

			// Builds the manager before any branch so both branches can use it.
			resources = new ResourceManager(GetType());

			string nativeDir = "", sdkDir = "";
			// Keeps only the last three characters of RegistryRoot as the IDE version, e.g. a root
			// ending in "\9.0" gives "9.0"; a root shorter than three characters makes Remove
			// throw.
			string rootPath = ((_DTE)application).RegistryRoot;
			rootPath = rootPath.Remove(0, rootPath.Length - 3);
			
			// The comparison ignores case (third argument true), so the GUID matches in either
			// case.
			if (String.Compare(wizardType, "{0F90E1D0-4999-11D1-B6D1-00A0C90F2744}", true) == 0)
			{
				// Checks run in order: the packages key for this IDE version first, then the three
				// CurVer keys; the first failure shows a message and backs out without creating
				// anything.
				if (!IsVSTOInstalled(rootPath))
				{
					MessageBox.Show("The 'Microsoft Visual Studio Tools for Office' product is not installed.", "ObroVik 2008 for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					retval = wizardResult.wizardResultBackOut;
				}
				else if (!IsOfficeInstalled(ref officeVersion))
				{
					MessageBox.Show("The supported version of Microsoft Office is not installed.", "ObroVik 2008 for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					retval = wizardResult.wizardResultBackOut;
				}
				else
				{
					OBDELIXRegistry key;
					
					runtimeVersion = (string)contextParams[7];
					// Reads the default (unnamed) value of the PublicAssemblies folder key under
					// this IDE's registry root; if the key is absent, nativeDir stays empty.
					key = OBDELIXRegistry.LocalMachine.OpenKey(((_DTE)application).RegistryRoot + @"\AssemblyFolders\PublicAssemblies", false);
					try
					{
						if (key.CurrentKey != null)
						{
							nativeDir = (string)key.CurrentKey.GetValue("", String.Empty);
						}
					}
					finally
					{
						// Disposes in finally so the key is released even if GetValue throws; key
						// is reused for the SDK lookup that follows.
						if (key != null)
						{
							((IDisposable)key).Dispose();
							key = null;
						}
					}

					// Reads the current Windows SDK install folder; an absent key leaves sdkDir
					// empty, and both directories are passed on to NewProject.
					key = OBDELIXRegistry.LocalMachine.OpenKey(@"SOFTWARE\Microsoft\Microsoft SDKs\Windows", false);
					try
					{
						if (key.CurrentKey != null)
						{
							sdkDir = (string)key.CurrentKey.GetValue("CurrentInstallFolder", String.Empty);
						}
					}
					finally
					{
						if (key != null)
						{
							((IDisposable)key).Dispose();
							key = null;
						}
					}

					string newItemName = (string)contextParams[1];
					if (CheckName(newItemName))
					{
						// The previous SuppressUI value is saved so it can be restored after
						// project creation and the save step.
						bool oldValue = ((_DTE)application).SuppressUI;
						((_DTE)application).SuppressUI = true;

						string siteLocation = (string)contextParams[2];
						string productInstallDirectory = (string)contextParams[3];
						bool runSilent = (bool)contextParams[4];
						string newItemLocation = (string)contextParams[5];
						bool optReplaceParameter = (bool)contextParams[6];

						// customParams[2] must exist and be a string here, otherwise the index or
						// the cast throws before any project work begins.
						if (NativeMethods.CompareOBDELIXStrings(((string)customParams[2]).Trim(), "WIZARD_UI = TRUE")) wizard_UI = true;

						string wizard = ((string)customParams[0]).Trim();
						
						// NewProject runs only for this wizard name; any other name leaves retval
						// as the caller passed it, and no project is created.
						if (NativeMethods.CompareOBDELIXStrings(wizard, "WIZARD_NAME = ADXVSTOWIZ"))
							retval = NewProject(OBDELIXNewProjectType.Addin, newItemName, siteLocation, productInstallDirectory, runSilent, newItemLocation, optReplaceParameter, customParams, nativeDir, sdkDir);

						// The solution is saved only when creation reports success; SuppressUI is
						// restored in either case.
						if (retval == wizardResult.wizardResultSuccess) SaveSolution();
						((_DTE)application).SuppressUI = oldValue;
					}
					else
					{
						// CheckName failed, meaning a character other than a letter or digit was
						// found in the name without its extension.
						MessageBox.Show("The project name '" + newItemName + "' is not valid. You can use letters and digits only.", "ObroVik 2008 for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Error);
						retval = wizardResult.wizardResultBackOut;
					}
				}
			}
			else if (string.Compare(wizardType, "{0F90E1D1-4999-11D1-B6D1-00A0C90F2744}", true) == 0)
			{
				// Any registry error in this block is swallowed, leaving sdkDir empty; the item is
				// still added using that empty value.
				try
				{
					// Version 9.0 reads the Windows SDK folder; any other version reads the
					// sdkInstallRootv2.0 value under the .NETFramework key.
					if (NativeMethods.CompareOBDELIXStrings(rootPath, "9.0"))
					{
						OBDELIXRegistry keySdk = OBDELIXRegistry.LocalMachine.OpenKey(@"SOFTWARE\Microsoft\Microsoft SDKs\Windows", false);
						try
						{
							if (keySdk.CurrentKey != null)
							{
								sdkDir = (string)keySdk.CurrentKey.GetValue("CurrentInstallFolder", String.Empty);
							}
						}
						finally
						{
							if (keySdk != null)
							{
								((IDisposable)keySdk).Dispose();
								keySdk = null;
							}
						}
					}
					else
					{
						OBDELIXRegistry keySdk = OBDELIXRegistry.LocalMachine.OpenKey(@"SOFTWARE\Microsoft\.NETFramework", false);
						try
						{
							if (keySdk.CurrentKey != null)
							{
								sdkDir = (string)keySdk.CurrentKey.GetValue("sdkInstallRootv2.0", String.Empty);
							}
						}
						finally
						{
							if (keySdk != null)
							{
								((IDisposable)keySdk).Dispose();
								keySdk = null;
							}
						}
					}
				}
				catch {}

				// In this branch the item name sits at index 4 and the project name at index 1,
				// unlike the project branch, where the name is at index 1.
				string newItemName = (string)contextParams[4];
				if (CheckName(newItemName))
				{
					string projectName = (string)contextParams[1];
					projectItems = (ProjectItems)contextParams[2];
					string newItemLocation = (string)contextParams[3];
					string productInstallDirectory = (string)contextParams[5];
					bool optReplaceParameter = false;
					// Index 6 is optional here; when the context array has only six entries the
					// replace flag defaults to false.
					if (contextParams.Length > 6) optReplaceParameter = (bool)contextParams[6];

					// Only customParams[0] is read in the handlers called below, but the check
					// requires at least two entries.
					if (customParams.Length < 2) throw new Exception("Wrong length of custom parameters.");

					string tmpName = "";
					// DTE collections are 1-based, so the loop runs from 1 through Count and stops
					// at the first project whose Name equals projectName.
					for (int i=1;i<=((_Solution)((_DTE)application).Solution).Projects.Count;i++)
					{
						if(((_Solution)((_DTE)application).Solution).Projects.Item(i).Name == projectName)
						{
							tmpName = ((_Solution)((_DTE)application).Solution).Projects.Item(i).Kind;
							// When the supplied ProjectItems does not belong to the matching
							// project, the project's own top-level ProjectItems replaces it, so
							// the item is added at the root of the named project.
							if (!projectItems.Parent.Equals(((_Solution)((_DTE)application).Solution).Projects.Item(i))) 
								projectItems = ((_Solution)((_DTE)application).Solution).Projects.Item(i).ProjectItems;
							break;
						}
					}

					// SuppressUI is set to true before dispatch so the language handlers and the
					// save step run with UI suppressed; it is restored after the switch, or in the
					// default case just before throwing.
					bool oldValue = ((_DTE)application).SuppressUI;
					((_DTE)application).SuppressUI = true;

					// Project kind GUIDs are compared in upper case because the IDE may return
					// either case. If no project matched, tmpName is empty and the default case
					// sets SuppressUI back and throws.
					switch (NativeMethods.ToUpperOBDELIXString(tmpName))
					{
						// This kind GUID goes to the C# handler, the next to the VB handler and
						// the third to AddItemToChromeProject; all receive the same arguments.
						case "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}":
							retval = AddItemToCSharpProject(projectName, projectItems, newItemLocation, newItemName, productInstallDirectory, optReplaceParameter, customParams, sdkDir);
							break;
						case "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}":
							retval = AddItemToVBProject(projectName, projectItems, newItemLocation, newItemName, productInstallDirectory, optReplaceParameter, customParams, sdkDir);
							break;
						case "{656346D9-4656-40DA-A068-22D5425D4639}":
							retval = AddItemToChromeProject(projectName, projectItems, newItemLocation, newItemName, productInstallDirectory, optReplaceParameter, customParams, sdkDir);
							break;
						default:
							((_DTE)application).SuppressUI = oldValue;
							throw new Exception("Unsupported project type.");
					}
					if (retval == wizardResult.wizardResultSuccess)
					{
						// The setup project is updated only on success; "as Project" passes null
						// when the items' parent is not a Project, for example a folder item.
						ModifySetupProject(projectName, projectItems.Parent as Project);
						SaveSolution();
					}
					((_DTE)application).SuppressUI = oldValue;
				}
				else
				{
					MessageBox.Show("The item name '" + newItemName + "' is not valid. You can use letters and digits only.", "ObroVik 2008 for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Error);
					retval = wizardResult.wizardResultBackOut;
				}
			}
			else
			{
				// Any wizard-type GUID other than the two compared above ends Execute with an
				// exception.
				throw new Exception("Unsupported wizard type.");
			}
		}
		#endregion

		#region IWin32Window Members

		/// <summary>
		/// Returns the IDE main window handle, so this object can be passed wherever an
		/// IWin32Window owner is expected, as in the DoError call in IsModuleExists.
		/// </summary>
		public IntPtr Handle
		{
			get { return ((_DTE)application).MainWindow.HWnd; }
		}

		#endregion

		#region Private Members
		
		/// <summary>
		/// Reads ProductVersion from the package key for this IDE version and keeps the text before
		/// the first '.', the invariant decimal separator: "3.0.1" gives "3", which passes the
		/// &gt;= 3 test.
		/// </summary>
		private bool IsChromeInstalled(string vsVersion)
		{
			try
			{
				using (OBDELIXRegistry key = OBDELIXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\" + vsVersion + @"\Packages\{5133A728-E83E-4C0D-BCB9-AB02B9C172C0}", false))
				{
					if (key.CurrentKey != null)
					{
						string value = (string)key.CurrentKey.GetValue("ProductVersion", String.Empty);
						if (!String.IsNullOrEmpty(value))
						{
							// A value with no separator is used whole; a non-numeric part makes
							// Convert.ToInt32 throw, which the empty catch turns into false.
							value = value.Split(NumberFormatInfo.InvariantInfo.NumberDecimalSeparator[0])[0];
							if (Convert.ToInt32(value) >= 3) return true;
						}
					}
				}
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Reports true only when the project-type key exists under this IDE version and its
		/// Package value is non-empty; registry errors give false.
		/// </summary>
		private bool IsDeploymentAvailable(string vsVersion)
		{
			try
			{
				using (OBDELIXRegistry key = OBDELIXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\" + vsVersion + @"\Projects\{54435603-DBB4-11D2-8724-00A0C9A8B90C}", false))
				{
					if (key.CurrentKey != null)
					{
						string value = (string)key.CurrentKey.GetValue("Package", String.Empty);
						if (!String.IsNullOrEmpty(value)) return true;
					}
				}
			}
			catch { }
			return false;
		}

		/// <summary>
		/// The package key checked depends on whether the version is "9.0"; either way it needs a
		/// non-empty InprocServer32 value, and the finally block disposes the key even when
		/// returning true from inside the try.
		/// </summary>
		private bool IsVSTOInstalled(string vsVersion)
		{
			try
			{
				OBDELIXRegistry key;
				string value;
				if (NativeMethods.CompareOBDELIXStrings(vsVersion, "9.0"))
				{
					key = OBDELIXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\" + vsVersion + @"\Packages\{D26B5834-CA88-4677-912A-EF20D6C4D589}", false);
					try
					{
						if (key.CurrentKey != null)
						{
							value = (string)key.CurrentKey.GetValue("InprocServer32", String.Empty);
							if (!String.IsNullOrEmpty(value)) return true; 
						}
					}
					finally
					{
						if (key != null)
						{
							((IDisposable)key).Dispose();
							key = null;
						}
					}
				}
				else
				{
					key = OBDELIXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\" + vsVersion + @"\Packages\{B3B1084D-C66C-4f4c-B279-5C1BA6092AFB}", false);
					try
					{
						if (key.CurrentKey != null)
						{
							value = (string)key.CurrentKey.GetValue("InprocServer32", String.Empty);
							if (!String.IsNullOrEmpty(value)) return true; 
						}
					}
					finally
					{
						if (key != null)
						{
							((IDisposable)key).Dispose();
							key = null;
						}
					}
				}
			}
			catch { }
			return false;
		}
		/// <summary>
		/// Tries three CurVer keys in order and succeeds on the first whose value ends in a number
		/// of at least 11; e.g. "X.Application.12" becomes "12" after removing up to the last dot,
		/// and 12 &gt;= 11 returns true.
		/// </summary>
		private bool IsOfficeInstalled(ref string version)
		{
			try
			{
				OBDELIXRegistry key = OBDELIXRegistry.ClassesRoot.OpenKey(@"Excel.Application\CurVer", false);
				int index;
				try
				{
					if (key.CurrentKey != null)
					{
						// When the key has no default value, the fallback ends in ".9", which
						// parses as 9, fails the test and moves on to the next key.
						version = key.CurrentKey.GetValue("", "Excel.Application.9").ToString();
						index = version.LastIndexOf(".");
						if (index >= 0)
						{
							version = version.Remove(0, index + 1);
							// A non-numeric suffix throws here; the outer catch then returns false
							// without trying the remaining keys.
							if (Convert.ToInt32(version) >= 11) return true;
						}
					}
				}
				finally
				{
					if (key != null)
					{
						((IDisposable)key).Dispose();
						key = null;
					}
				}
				key = OBDELIXRegistry.ClassesRoot.OpenKey(@"Word.Application\CurVer", false);
				try
				{
					if (key.CurrentKey != null)
					{
						version = key.CurrentKey.GetValue("", "Word.Application.9").ToString();
						index = version.LastIndexOf(".");
						if (index >= 0)
						{
							version = version.Remove(0, index + 1);
							if (Convert.ToInt32(version) >= 11) return true;
						}
					}
				}
				finally
				{
					if (key != null)
					{
						((IDisposable)key).Dispose();
						key = null;
					}
				}
				key = OBDELIXRegistry.ClassesRoot.OpenKey(@"Outlook.Application\CurVer", false);
				try
				{
					if (key.CurrentKey != null)
					{
						version = key.CurrentKey.GetValue("", "Outlook.Application.9").ToString();
						index = version.LastIndexOf(".");
						if (index >= 0)
						{
							version = version.Remove(0, index + 1);
							if (Convert.ToInt32(version) >= 11) return true;
						}
					}
				}
				finally
				{
					if (key != null)
					{
						((IDisposable)key).Dispose();
						key = null;
					}
				}
			}
			catch { }
			return false;
		}
		/// <summary>
		/// Strips the extension and accepts only letters and digits: "MyAddin1.cs" passes,
		/// "My-Addin.cs" fails, and an empty name passes because the loop never runs.
		/// </summary>
		private bool CheckName(string itemName)
		{
			string mName = Path.GetFileNameWithoutExtension(itemName);
			for (int i = 0; i < mName.Length; i++)
				if (!char.IsLetterOrDigit(mName, i)) return false; 
			return true;
		}
		/// <summary>
		/// Walks base classes recursively until one resolves to a type in ObroVik.VSTO. Short
		/// names get the "ObroVik.VSTO." prefix before lookup. A C++ "::" separator is turned into
		/// "." first. Classes whose Bases throw are treated as having no bases.
		/// </summary>
		private void ProcessClass(CodeClass _class, Type baseType, ref bool found)
		{
			Type oType;
			string name;
			CodeElement baseClass = null;
			CodeElements bases = null;
			try 
			{
				bases = _class.Bases;
			}
			catch {}
			if (bases != null)
			{
				int i = 0;
				// Incrementing before Item keeps the index 1-based, and the shared found flag
				// stops this loop and every recursive caller as soon as it is set.
				while (i < bases.Count && !found) 
				{
					i++;
					baseClass = bases.Item(i);
					if (baseClass.Kind == vsCMElement.vsCMElementClass || baseClass.Kind == vsCMElement.vsCMElementVCBase)
					{
						name = baseClass.FullName;
						name = name.Replace("::", ".");
						if (name.IndexOf(".") == -1) name = "ObroVik.VSTO." + name;
						// Lookup first uses Type.GetType case-insensitively, then falls back to
						// baseType's own assembly, so types defined in the loaded assembly still
						// resolve.
						oType = Type.GetType(name, false, true);
						if (oType == null) oType = baseType.Assembly.GetType(name, false, true);
						if (oType != null)
						{
							if (NativeMethods.IndexOfOBDELIXString(oType.FullName, "ObroVik.VSTO") >= 0)
							{
								// A resolved ObroVik.VSTO type ends the walk down that branch:
								// found is set only if it is baseType or derives from it.
								if (oType.IsSubclassOf(baseType) || oType.Equals(baseType)) found = true;
							}
							else ProcessClass(baseClass as CodeClass, baseType, ref found);
						}
						else
						{
							// Unresolved bases are assumed to be project source classes and are
							// walked through their own Bases.
							ProcessClass(baseClass as CodeClass, baseType, ref found);
						}
					}
				}
			}
		}
		/// <summary>
		/// Visits nested namespaces and classes in order, recursing into namespaces, and stops once
		/// found becomes true; other element kinds are ignored.
		/// </summary>
		private void ProcessNamespace(CodeNamespace _namespace, Type baseType, ref bool found)
		{
			CodeElements members = null;
			CodeElement member = null;
			int i = 0;
			members = _namespace.Members;
			while (i < members.Count && !found)
			{
				i++;
				member = members.Item(i);
				switch (member.Kind) 
				{
					case vsCMElement.vsCMElementNamespace:
						ProcessNamespace(member as CodeNamespace, baseType, ref found);
						break;
					case vsCMElement.vsCMElementClass:
						ProcessClass(member as CodeClass, baseType, ref found);
						break;
				}
			}
		}
		/// <summary>
		/// Reads ProjectItems through reflection so the same code walks both a Project and a
		/// ProjectItem. Items with a FileCodeModel are scanned for top-level namespaces and
		/// classes; items without one, such as folders, are searched recursively.
		/// </summary>
		private void ProcessItems(object rootItemObj, Type baseType, ref bool found)
		{
			int i = 0, j;
			FileCodeModel codeModel = null;
			ProjectItem item = null;
			ProjectItems items = null;
			CodeElement member = null;
			CodeElements codeElements = null;

			items = rootItemObj.GetType().InvokeMember("ProjectItems", BindingFlags.GetProperty, null, rootItemObj, null) as ProjectItems;
		
			while (i < items.Count && !found)
			{
				i++;
				item = items.Item(i);
				codeModel = item.FileCodeModel;
				if (codeModel!=null)
				{
					j = 0;
					codeElements = codeModel.CodeElements;
					while (j < codeElements.Count && !found)
					{
						j++;
						member = codeElements.Item(j);
						switch (member.Kind) 
						{
							case vsCMElement.vsCMElementNamespace:
								ProcessNamespace(member as CodeNamespace, baseType, ref found);
								break;
							case vsCMElement.vsCMElementClass:
								ProcessClass(member as CodeClass, baseType, ref found);
								break;
						}
					}
				}
				else ProcessItems(item, baseType, ref found);
			}
		}
		/// <summary>
		/// Loads the given assembly, resolves its OBDELIXAddinModule type and searches the whole
		/// containing project for a class deriving from it. Returns false only when none is found;
		/// a found module or any error (reported through DoError), including an empty path, returns
		/// true, so the caller adds nothing.
		/// </summary>
		private bool IsModuleExists(string vstoAssembly)
		{
			try
			{
				bool found = false;
				if (vstoAssembly == String.Empty) throw new ApplicationException("The ObroVik.VSTO.dll assembly doesn't exist in the project referencies.");
				Assembly dllAssembly = Assembly.LoadFrom(vstoAssembly);
				// GetType with throwOnError true raises an exception when the type is missing,
				// which is caught below and also yields true.
				Type baseType = dllAssembly.GetType("ObroVik.VSTO.OBDELIXAddinModule", true, true);
				
				ProcessItems(projectItems.ContainingProject, baseType, ref found);

				if (found) MessageBox.Show("It is not allowable to add more than one OBDELIX Module to the VSTO based project.", "ObroVik 2008 for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				else return false;
			}
			catch (Exception ex)
			{
				NativeMethods.DoError(this, ex);
			}
			return true;
		}
		/// <summary>
		/// The projectItems parameter shadows the field of the same name; only its
		/// ContainingProject is used.
		/// </summary>
		private bool IsValidApp(ProjectItems projectItems, string appName)
		{
			string projectName = string.Empty;
			string projectPath = string.Empty;
			string addinDir = string.Empty;
			string fileName = string.Empty;
			string guid = string.Empty;
			// The project qualifies only when GetExtension succeeds and its project name equals
			// appName under CompareOBDELIXStrings.
			if (GetExtension(projectItems.ContainingProject.FullName, ref projectName, ref projectPath,
				ref addinDir, ref fileName, ref guid))
			{
				if (NativeMethods.CompareOBDELIXStrings(projectName, appName))
				{
					return true;
				}
			}
			return false;
		}
		private wizardResult AddItemToCSharpProject(string projectName, ProjectItems projectItems, 
			string newItemLocation, string newItemName, string productInstallDirectory, bool runSilent, object[] customParams, string sdkRoot)
		{
			object refs = null;
			// Derives the IDE version the same way Execute does, by keeping the last three
			// characters of RegistryRoot.
			string projectRoot = ((_DTE)application).RegistryRoot;
			projectRoot = projectRoot.Remove(0, projectRoot.Length - 3);

			// Version 9.0 validates the project file through IsVSTO3AddInProject and other
			// versions through IsVSTO2AddInProject; a mismatch shows a message and fails before
			// any change.
			if (NativeMethods.CompareOBDELIXStrings(projectRoot, "9.0"))
			{
				if (!IsVSTO3AddInProject(projectItems.ContainingProject.FullName))
				{
					MessageBox.Show("The wrong project type.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return wizardResult.wizardResultFailure;
				}
			}
			else 
			{
				if (!IsVSTO2AddInProject(projectItems.ContainingProject.FullName))
				{
					MessageBox.Show("The wrong project type.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return wizardResult.wizardResultFailure;
				}
			}
			try
			{
				// References are fetched by reflection from the language project object; any
				// failure leaves refs null, and the reference-adding steps below are skipped while
				// the item is still added.
				object project = projectItems.ContainingProject.Object;
				refs = project.GetType().InvokeMember("References", BindingFlags.GetProperty, null, project, null);
			}
			catch { }

			string wizard = ((string)customParams[0]).Trim();
			
			if (NativeMethods.CompareOBDELIXStrings(wizard, "WIZARD_NAME = ADXMODULEWIZ"))
			{
				string path = string.Empty;
				// The assembly path is built from the code base of the type registered under this
				// ProgID, two directories up: a code base in "C:\A\B\C\W.dll" gives
				// "C:\A\ObroVik.VSTO.dll". If the type is not found, path stays empty and
				// IsModuleExists blocks the item.
				Type t = NativeMethods.GetTypeFromProgID("ADXNET.ADXVSTOWizard", false);
				if (t != null)
				{
					Uri u = new Uri(t.Assembly.CodeBase);
					path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(u.LocalPath), @"..\..\"));
					path = Path.Combine(path, "ObroVik.VSTO.dll");
				}
				// When a module already exists, or the check failed, this branch skips the add and
				// falls through to the final failure result.
				if (!IsModuleExists(path))
				{
					if (refs != null)
					{
						try
						{
							// The reference is added only when Find returns null, so repeated runs
							// do not duplicate it; the new reference gets CopyLocal and
							// SpecificVersion set to false.
							if(refs.GetType().InvokeMember("Find", BindingFlags.InvokeMethod, null, refs, new object[1] { @"ObroVik.VSTO.dll" })== null)
							{
								object reference = refs.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, refs, new object[1] { @"ObroVik.VSTO.dll" });
								if (reference != null) 
								{
									reference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, reference, new object[1] { false });
									reference.GetType().InvokeMember("SpecificVersion", BindingFlags.SetProperty, null, reference, new object[1] { false });
								}
							}
						}
						catch {}
					}
					return AddProjectItem(RenderTemplateCSharp(1, "WIZARD_NAME = ADXMODULEWIZ", newItemName, newItemLocation, projectName, false, sdkRoot, projectRoot, null), projectItems);
				}
			}
			else if (NativeMethods.CompareOBDELIXStrings(wizard, "WIZARD_NAME = OUTLOOKOPTIONSPAGEWIZ"))
			{
				// Items in this and the next three branches require IsValidApp to match "outlook";
				// otherwise a message is shown and the method fails before references change.
				if (!IsValidApp(projectItems, "outlook"))
				{
					MessageBox.Show("This item can only be added to the Microsoft Outlook add-in project.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return wizardResult.wizardResultFailure;
				}
				if (refs != null)
				{
					try
					{
						if (refs.GetType().InvokeMember("Find", BindingFlags.InvokeMethod, null, refs, new object[1] { @"ObroVik.VSTO.dll" }) == null)
						{
							object reference = refs.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, refs, new object[1] { @"ObroVik.VSTO.dll" });
							if (reference != null) 
							{
								reference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, reference, new object[1] { false });
								reference.GetType().InvokeMember("SpecificVersion", BindingFlags.SetProperty, null, reference, new object[1] { false });
							}
						}
					}
					catch {}
				}
				return AddProjectItem(RenderTemplateCSharp(3, "WIZARD_NAME = OUTLOOKOPTIONSPAGEWIZ", newItemName, newItemLocation, projectName, false, sdkRoot, projectRoot, null), projectItems);
			}
			else if (NativeMethods.CompareOBDELIXStrings(wizard, "WIZARD_NAME = OUTLOOKITEMSEVENTSWIZ"))
			{
				if (!IsValidApp(projectItems, "outlook"))
				{
					MessageBox.Show("This item can only be added to the Microsoft Outlook add-in project.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return wizardResult.wizardResultFailure;
				}
				if (refs != null)
				{
					try
					{
						if (refs.GetType().InvokeMember("Find", BindingFlags.InvokeMethod, null, refs, new object[1] { @"ObroVik.VSTO.dll" }) == null)
						{
							object reference = refs.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, refs, new object[1] { @"ObroVik.VSTO.dll" });
							if (reference != null) 
							{
								reference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, reference, new object[1] { false });
								reference.GetType().InvokeMember("SpecificVersion", BindingFlags.SetProperty, null, reference, new object[1] { false });
							}
						}
					}
					catch {}
				}
				return AddProjectItem(RenderTemplateCSharp(4, "WIZARD_NAME = OUTLOOKITEMSEVENTSWIZ", newItemName, newItemLocation, projectName, false, sdkRoot, projectRoot, null), projectItems);
			}
			else if (NativeMethods.CompareOBDELIXStrings(wizard, "WIZARD_NAME = OUTLOOKFOLDERSEVENTSWIZ"))
			{
				if (!IsValidApp(projectItems, "outlook"))
				{
					MessageBox.Show("This item can only be added to the Microsoft Outlook add-in project.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return wizardResult.wizardResultFailure;
				}
				if (refs != null)
				{
					try
					{
						if(refs.GetType().InvokeMember("Find", BindingFlags.InvokeMethod, null, refs, new object[1] { @"ObroVik.VSTO.dll" })== null)
						{
							object reference = refs.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, refs, new object[1] { @"ObroVik.VSTO.dll" });
							if (reference != null) 
							{
								reference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, reference, new object[1] { false });
								reference.GetType().InvokeMember("SpecificVersion", BindingFlags.SetProperty, null, reference, new object[1] { false });
							}
						}
					}
					catch {}
				}
				return AddProjectItem(RenderTemplateCSharp(5, "WIZARD_NAME = OUTLOOKFOLDERSEVENTSWIZ", newItemName, newItemLocation, projectName, false, sdkRoot, projectRoot, null), projectItems);
			}
			else if (NativeMethods.CompareOBDELIXStrings(wizard, "WIZARD_NAME = OUTLOOKITEMEVENTSWIZ"))
			{
				if (!IsValidApp(projectItems, "outlook"))
				{
					MessageBox.Show("This item can only be added to the Microsoft Outlook add-in project.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return wizardResult.wizardResultFailure;
				}
				if (refs != null)
				{
					try
					{
						if(refs.GetType().InvokeMember("Find", BindingFlags.InvokeMethod, null, refs, new object[1] { @"ObroVik.VSTO.dll" })== null)
						{
							object reference = refs.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, refs, new object[1] { @"ObroVik.VSTO.dll" });
							if (reference != null) 
							{
								reference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, reference, new object[1] { false });
								reference.GetType().InvokeMember("SpecificVersion", BindingFlags.SetProperty, null, reference, new object[1] { false });
							}
						}
					}
					catch {}
				}
				return AddProjectItem(RenderTemplateCSharp(6, "WIZARD_NAME = OUTLOOKITEMEVENTSWIZ", newItemName, newItemLocation, projectName, false, sdkRoot, projectRoot, null), projectItems);
			}
			else if (NativeMethods.CompareOBDELIXStrings(wizard, "WIZARD_NAME = ADXCLICKONCEMODULEWIZ"))
			{
				if (refs != null)
				{
					try
					{
						if (refs.GetType().InvokeMember("Find", BindingFlags.InvokeMethod, null, refs, new object[1] { @"ObroVik.VSTO.dll" }) == null)
						{
							object reference = refs.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, refs, new object[1] { @"ObroVik.VSTO.dll" });
							if (reference != null) 
							{
								reference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, reference, new object[1] { false });
								reference.GetType().InvokeMember("SpecificVersion", BindingFlags.SetProperty, null, reference, new object[1] { false });
							}
						}
					}
					catch {}
				}
				return AddProjectItem(RenderTemplateCSharp(11, "WIZARD_NAME = ADXCLICKONCEMODULEWIZ", newItemName, newItemLocation, projectName, false, sdkRoot, projectRoot, null), projectItems);
			}
			// Reached when no wizard name matches, or when the module branch finds an existing
			// module.
			return wizardResult.wizardResultFailure;
		}
		#endregion
	}
}
