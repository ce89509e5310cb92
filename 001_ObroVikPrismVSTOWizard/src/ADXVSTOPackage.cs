using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using EnvDTE;
using System.ComponentModel;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Reflection;
using System.Globalization;
using Microsoft.VisualStudio.Shell.Interop;
using OLECMD = Microsoft.VisualStudio.OLE.Interop.OLECMD;
using OLECMDF = Microsoft.VisualStudio.OLE.Interop.OLECMDF;
using OleConstants = Microsoft.VisualStudio.OLE.Interop.Constants;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using ServiceProvider = Microsoft.VisualStudio.Shell.ServiceProvider;
using VSConstants = Microsoft.VisualStudio.VSConstants;

namespace ObroVik.Prism.VSTO.Wizard
{
	#region ADXVSTOPackage

	[
	OBDELIXDefaultRegistryRoot(@"Software\Microsoft\VisualStudio"),

	// In order to be exposed to tooling services (such as DevEnv /safemode), all packages must have a [ProvideLoadKey].
	OBDELIXRegisterLoadKey("Standard", "1.0", "VSTO Support for Delphi Prism", "ObroVik", 207),

	// In order to load while UI is inactive, each package needs an Auto Load key.
	OBDELIXRegisterAutoLoad("F1536EF8-92EC-443C-9ED7-FDADF150DA82"),

	// Declare the product registration for About box.
	OBDELIXInstalledProductRegistration(UseInterface=true),

	// To register the menus.
	OBDELIXProvideMenuResource(1000, 1),
	Guid("531217A0-0663-48bc-B49C-77DDBA2824E5")
	]
    public class ADXVSTOPackage : VSPackage, IVsInstalledProduct, IWin32Window
	{
		private string fullDllName;
		private string rootPath;
		public override string ToString()
		{
			return "ObroVik (TM) for VSTO Package";
		}

		#region Win32API
		[DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr LoadLibraryEx([MarshalAs(UnmanagedType.LPWStr)] string strFileName, IntPtr hFile, uint ulFlags);
		public static readonly IntPtr RT_ICON = new IntPtr(3);
		public static readonly IntPtr RT_GROUP_ICON = new IntPtr(14);
		public static readonly IntPtr RT_BITMAP = new IntPtr(2);
		public static readonly IntPtr RT_STRING = new IntPtr(6);
		public static readonly uint LOAD_LIBRARY_AS_DATAFILE = 0x00000002;

		[DllImport("Kernel32.dll", SetLastError = true)]
		public static extern bool FreeLibrary(IntPtr hModule);
		[DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr FindResource(IntPtr hModule, IntPtr pName, IntPtr pType);
		[DllImport("Kernel32.dll", SetLastError = true)]
		public static extern IntPtr LoadResource(IntPtr hModule, IntPtr hResource);
		[DllImport("Kernel32.dll", SetLastError = true)]
		public static extern uint SizeofResource(IntPtr hModule, IntPtr hResource);
		[DllImport("Kernel32.dll")]
		public static extern IntPtr LockResource(IntPtr hGlobal);
		[DllImport("Kernel32.dll")]
		public static extern int FreeResource(IntPtr hglbResource);
		public delegate bool EnumResNameProc(IntPtr hModule, IntPtr pType, IntPtr pName, IntPtr param);
		[DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern int EnumResourceNames(IntPtr hModule, IntPtr pType, EnumResNameProc enumFunc, IntPtr param);
		[DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr pName);
		[DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr LoadBitmap(IntPtr hInstance, IntPtr pName);
		[DllImport("Gdi32.dll")]
		public static extern bool DeleteObject(IntPtr hObject);
		[DllImport("Shell32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr ExtractIcon(IntPtr hInstance, [MarshalAs(UnmanagedType.LPWStr)]string strFileName, uint uiIconIndex);
		#endregion

		#region ADXVSTOPackage_Fields

		private string dllName = "ObroVik.VSTOWizardUI.dll";
		private IntPtr hDllModule = IntPtr.Zero;
		private ArrayList objectList = null;
		private string relativePath = @"1033\";
		private string primaryOutput = String.Empty;
		private Project currentProject = null;
		private string currentProjectFolder = String.Empty;
		private string currentConfigurationName = String.Empty;
		private string currentProjectKind = String.Empty;
		private CommandEvents cleanCTXEvents = null;
		private CommandEvents cleanPRJEvents = null;
		private CommandEvents buildCTXEvents = null;
		private CommandEvents rebuildCTXEvents = null;
		private CommandEvents buildPRJEvents = null;
		private CommandEvents rebuildPRJEvents = null;
		private CommandEvents buildSLNEvents = null;
		private CommandEvents rebuildSLNEvents = null;

		private OBDELIXMode mode = OBDELIXMode.Unknown;

		private _DTE application = null;
		private CultureInfo wizardLocalization = CultureInfo.InvariantCulture;
		private ArrayList slnProjects = null;
		private BuildEvents vstoBuildEvents = null;
        #endregion
		public ADXVSTOPackage()
		{
			objectList = new ArrayList();
		}
        public IntPtr Handle
		{
			get
			{
				return this.application.MainWindow.HWnd;
			}
		}
		/// <summary>
		/// This reads the OfficeVersion attribute from the project file's ProjectProperties and
		/// returns its major number. For example, "11.0" gives 11 and "12" gives 12. It returns 0
		/// when the attribute or element is missing, or on any parse failure, because every
		/// exception is swallowed.
		/// </summary>
		private int GetOfficeVersion(Project project)
		{
			XmlTextReader reader = null;
			String projectFileName = string.Empty;
			try
			{
				reader = new XmlTextReader(project.FullName);
				// Setting the resolver to null stops external DTDs and entities in the project
				// file from being fetched.
				reader.XmlResolver = null;
				reader.MoveToContent();
				reader.Read();
				while (!reader.EOF)
				{
					reader.Read();
					reader.MoveToContent();
					if (reader.NodeType == XmlNodeType.Element)
					{
						if (NativeMethods.CompareOBDELIXStrings(reader.Name, "ProjectExtensions"))
						{
							if (reader.ReadToFollowing("ProjectProperties"))
							{
								string offVer = reader.GetAttribute("OfficeVersion");
								// Everything from the last dot onward is removed, so only a single
								// integer is left for Convert.ToInt32.
								int index = offVer.LastIndexOf(".");
								if (index >= 0)
									offVer = offVer.Remove(index, offVer.Length - index);
								return Convert.ToInt32(offVer);
							}
						}
					}
				}
			}
			catch
			{ }
			finally
			{
				if (reader != null)
					reader.Close();
			}
			return 0;
		}
		private bool CompareOBDELIXStrings(string str1, string str2)
		{
			if (String.Compare(str1, str2, true, this.wizardLocalization) == 0)
                return true;
			else
				return false;
		}
		private int IndexOfOBDELIXString(string source, string str)
		{
			return this.wizardLocalization.CompareInfo.IndexOf(source, str, CompareOptions.IgnoreCase);
		}
		protected override int QueryStatus(ref Guid guidCmdGroup, uint cmds, OLECMD[] prgCmds, IntPtr pCmdText)
		{
			if (prgCmds == null)
				throw new ArgumentNullException("QueryStatus");

			// The default state is supported but invisible, so the command stays hidden unless the
			// checks below enable it.
			OLECMDF lFlags = OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE;
			int lpRes = 0;
			if (guidCmdGroup == GuidList.guidVSTOPackageCmdSet)
			{
				bool visible = true;
				_DTE dteObj = null;
				EnvDTE.Project project = null;
				switch (prgCmds[0].cmdID)
				{
					case 0x0500:
						break;
					case 0x0540:
						if (IsEnabled(ref dteObj, ref visible, ref project))
						{
							// Both the command state and Exec act only on projects of this kind
							// GUID. Any other kind leaves the command invisible.
							if (NativeMethods.CompareOBDELIXStrings(project.Kind, "{656346D9-4656-40DA-A068-22D5425D4639}"))
							{
								string Root = dteObj.RegistryRoot;
								Root = Root.Remove(0, Root.Length - 3);
								lFlags = OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED;
							}
						}
						break;
					default:
						lpRes = unchecked((int)OleConstants.OLECMDERR_E_NOTSUPPORTED);
						break;
				}
				dteObj = null;
			}
			else
				lpRes = unchecked((int)OleConstants.OLECMDERR_E_UNKNOWNGROUP);

			// Only the first command in prgCmds is answered, so callers that ask about several
			// commands at once get just one result.
			prgCmds[0].cmdf = (uint)lFlags;
			return lpRes;
		}

		protected override int Exec(ref Guid guidCmdGroup, uint cmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			int lpRes = 0;
			if (guidCmdGroup == GuidList.guidVSTOPackageCmdSet)
			{
				bool visible = true;
				_DTE dteObj = null;
				EnvDTE.Project project = null;
				switch (cmdID)
				{
					case 0x0500:
						break;
					case 0x0510:
						break;
					case 0x0520:
						break;
					case 0x0540:
						// The result of IsEnabled is ignored here. If no single project is
						// selected, project stays null and the Kind check throws.
						this.IsEnabled(ref dteObj, ref visible, ref project);
						if (NativeMethods.CompareOBDELIXStrings(project.Kind, "{656346D9-4656-40DA-A068-22D5425D4639}"))
						{
							string Root = dteObj.RegistryRoot;
							Root = Root.Remove(0, Root.Length - 3);
							string primaryOutput = this.GetPrimaryOutput(project, dteObj.Solution.SolutionBuild);
							if (System.IO.File.Exists(primaryOutput))
							{
								ControlsCleaner.Execute(primaryOutput, OBDELIXMode.Clean, project.Kind,
									project.DTE.Solution.SolutionBuild.ActiveConfiguration.Name, System.IO.Path.GetDirectoryName(project.FullName),
									this.application.MainWindow.HWnd.ToInt32(), this.GetOfficeVersion(project) == 11);
							}
						}
						break;
					default:
						lpRes = unchecked((int)OleConstants.OLECMDERR_E_NOTSUPPORTED);
						break;
				}
				dteObj = null;
				project = null;
			}
			else
				lpRes = unchecked((int)OleConstants.OLECMDERR_E_UNKNOWNGROUP);
			return lpRes;
		}

		/// <summary>
		/// This returns true only when exactly one project is selected and its references include a
		/// name containing "Microsoft.Office.Tools" with no "OBROVIK.VSTO" reference encountered
		/// after it. On return, dteObj and project are filled whenever they could be resolved, even
		/// when the result is false. visible is false when no project is selected.
		/// </summary>
		private bool IsEnabled(ref _DTE dteObj, ref bool visible, ref EnvDTE.Project project)
		{
			bool found = false;
			IOleServiceProvider sp = GetService(typeof(IOleServiceProvider)) as IOleServiceProvider;
			if (sp != null)
			{
				using (ServiceProvider serviceProvider = new ServiceProvider(sp))
				{
					try
					{
						_DTE IDE = null;
						try
						{
							IDE = serviceProvider.GetService(typeof(_DTE)) as _DTE;
						}
						catch
						{
						}
						if (IDE != null)
						{
							dteObj = IDE;
							System.Array projects = null;
							try
							{
								projects = IDE.ActiveSolutionProjects as System.Array;
							}
							catch
							{
								return found;
							}

							// If ActiveSolutionProjects returns null or something that is not an
							// array, projects is null here and this line throws. The outer catch
							// reports that error.
							if (projects.Length == 0)
							{
								visible = false;
							}
							else if (projects.Length == 1)
							{
								visible = true;
								project = projects.GetValue(0) as Project;
								try
								{
									object vsprojectRef = project.Object;

									// The References collection is reached by late binding, so any
									// project object that exposes References, Count and Item works
									// without a reference to its type library.
									object refsCollection = vsprojectRef.GetType().InvokeMember("References", BindingFlags.GetProperty, null, vsprojectRef, null);
									int refCount = Convert.ToInt32(refsCollection.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, refsCollection, null));
									if (refCount > 0)
									{
										string msOfficeTools = "Microsoft.Office.Tools";
										string refName;
										object Ref = null;
										// The collection is 1-based, so the loop runs from 1
										// through Count.
										for (int i = 1; i <= refCount; i++)
										{
											try
											{
												Ref = refsCollection.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, refsCollection, new object[] { i });
												if (Ref != null)
												{
													refName = Convert.ToString(Ref.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, Ref, null));
													if (IndexOfOBDELIXString(refName, msOfficeTools) > -1)
													{
														found = true;
													}
													else if (CompareOBDELIXStrings(refName, "OBROVIK.VSTO"))
													{
														found = false;
														break;
													}
												}
											}
											catch
											{ }
										}
									}
								}
								catch
								{ }
							}
							IDE = null;
						}
					}
					catch (Exception ex)
					{
						NativeMethods.DoError(this, ex);
					}
				}
			}
			return found;
		}
		/// <summary>
		/// This returns true as soon as a HostPackage matches one of the listed GUIDs. Otherwise it
		/// returns true when a Host element is followed by a VSTO_CompatibleProducts element with a
		/// non-empty Product Code. An Import element whose Project path contains "OfficeTools2"
		/// makes it return false at once. Exceptions from reading the file propagate, because there
		/// is no catch.
		/// </summary>
		private bool IsVSTO3AddInProject(string fileName)
		{
			bool vsto30Project = false;
			XmlTextReader reader = null;
			string importProject = string.Empty;
			string hostPackage = string.Empty;
			string prodCode = string.Empty;
			try
			{
				reader = new XmlTextReader(fileName);
				reader.XmlResolver = null;
				reader.MoveToContent();
				reader.Read();
				while (!reader.EOF)
				{
					reader.Read();
					reader.MoveToContent();
					if (reader.NodeType == XmlNodeType.Element)
					{
						if (NativeMethods.CompareOBDELIXStrings(reader.Name, "ProjectExtensions"))
						{
							if (reader.ReadToFollowing("ProjectProperties"))
							{
								hostPackage = reader.GetAttribute("HostPackage");

								if (!string.IsNullOrEmpty(hostPackage))
								{
									if (NativeMethods.CompareOBDELIXStrings(hostPackage, "{B284B16A-C42C-4438-BDCD-B72F4AC43CFB}") ||
										NativeMethods.CompareOBDELIXStrings(hostPackage, "{6CE98B71-D55A-4305-87A8-0D6E368D9600}") ||
										NativeMethods.CompareOBDELIXStrings(hostPackage, "{42A976AE-48FF-4603-9794-9AB73A5A4891}") ||
										NativeMethods.CompareOBDELIXStrings(hostPackage, "{DF5D6357-F8E9-4257-8E6D-C94FD5C44B29}"))
										return true;
								}

								if (reader.ReadToFollowing("Host"))
								{
									if (reader.ReadToFollowing("VSTO_CompatibleProducts"))
									{
										if (reader.ReadToDescendant("Product"))
										{
											prodCode = reader.GetAttribute("Code");
											if (!string.IsNullOrEmpty(prodCode))
												vsto30Project = true;
										}
									}
								}
							}
						}
						else if (NativeMethods.CompareOBDELIXStrings(reader.Name, "Import"))
						{
							importProject = reader.GetAttribute("Project");
							if (!string.IsNullOrEmpty(importProject))
							{
								if (NativeMethods.IndexOfOBDELIXString(importProject, "OfficeTools2") > -1)
									return false;
							}
						}
					}
				}
			}
			finally
			{
				if (reader != null)
					reader.Close();
			}
			return vsto30Project;
		}
		/// <summary>
		/// This builds the path of the project's primary output. The method of finding it depends
		/// on the project kind, and any unlisted kind throws.
		/// </summary>
		private string GetPrimaryOutput(EnvDTE.Project project, SolutionBuild solutionBuild)
		{
			string primaryOutput = string.Empty;
			switch (NativeMethods.ToUpperOBDELIXString(project.Kind))
			{
				case "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}":
				case "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}":
				case "{E6FDF86B-F3D1-11D4-8576-0002A516ECE8}":
				{
					EnvDTE.Property prop_;
					string fullPath = string.Empty;
					string outputFileName = string.Empty;
					for (int i = 1; i <= project.Properties.Count; i++)
					{
						prop_ = project.Properties.Item(i);
						if (this.CompareOBDELIXStrings(prop_.Name, "FULLPATH"))
							fullPath = (string)prop_.Value;
						else if(this.CompareOBDELIXStrings(prop_.Name, "OUTPUTFILENAME"))
							outputFileName = (string)prop_.Value;
					}
					EnvDTE.Configuration conf = project.ConfigurationManager.ActiveConfiguration;
					string userPath = Convert.ToString(conf.Properties.Item("OutputPath").Value);
					// An empty OutputPath means the output sits directly in the project folder.
					if (userPath != string.Empty)
					{
						if (System.IO.Path.IsPathRooted(userPath))
						{
							primaryOutput = System.IO.Path.Combine(userPath, outputFileName);
						}
						else
						{
							// A relative OutputPath is resolved against the project folder, and
							// GetFullPath collapses "..". For example, project folder C:\p\ plus
							// "..\out\" gives C:\out\.
							primaryOutput = System.IO.Path.GetFullPath(System.IO.Path.Combine(fullPath, userPath));
							primaryOutput = System.IO.Path.Combine(primaryOutput, outputFileName);
						}
					}
					else
						primaryOutput = System.IO.Path.Combine(fullPath, outputFileName);
					break;
				}
				// This kind is read from its late-bound Configurations collection. It takes the
				// first configuration whose name contains the active solution configuration name.
				// For example, "Debug|Win32" matches "Debug".
				case "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}":
				{
					object proj_ = project.Object;
					object activeC_ = proj_.GetType().InvokeMember("Configurations", BindingFlags.GetProperty, null, proj_, null);
					int c = Convert.ToInt32(activeC_.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, activeC_, null));
					for (int i = 1; i <= c; i++)
					{
						object activeCItem = activeC_.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, activeC_, new object[] { (object)i });
						string configName = Convert.ToString(activeCItem.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, activeCItem, null));
						if (this.IndexOfOBDELIXString(configName, solutionBuild.ActiveConfiguration.Name) >= 0)
						{
							primaryOutput = Convert.ToString(activeCItem.GetType().InvokeMember("PrimaryOutput", BindingFlags.GetProperty, null, activeCItem, null));
							break;
						}
					}
					break;
				}
				case "{656346D9-4656-40DA-A068-22D5425D4639}":
				{
					try
					{
						// The project is saved first so that GetChromeOutputPath reads current
						// settings from disk rather than stale ones.
						project.Save(project.FullName);
					}
					catch
					{}
					EnvDTE.Property prop_ = null;
					string fullPath = string.Empty;
					string outputFileName = string.Empty;
					string userPath = string.Empty;

					for (int i = 1; i <= project.Properties.Count; i++)
					{
						prop_ = project.Properties.Item(i);
						if (this.CompareOBDELIXStrings(prop_.Name, "FULLPATH"))
							fullPath = (string)prop_.Value;
						else if (this.CompareOBDELIXStrings(prop_.Name, "ASSEMBLYNAME"))
							outputFileName = (string)prop_.Value;
					}
					userPath = this.GetChromeOutputPath(project.FullName, project.ConfigurationManager.ActiveConfiguration.ConfigurationName);
					if (userPath != string.Empty)
					{
						if (System.IO.Path.IsPathRooted(userPath))
						{
							// Only the AssemblyName is known, so the extension is forced to .dll,
							// as in the branches below.
							primaryOutput = System.IO.Path.Combine(userPath, System.IO.Path.GetFileNameWithoutExtension(outputFileName) + ".dll");
						}
						else
						{
							primaryOutput = System.IO.Path.GetFullPath(System.IO.Path.Combine(fullPath, userPath));
							primaryOutput = System.IO.Path.Combine(primaryOutput, System.IO.Path.GetFileNameWithoutExtension(outputFileName) + ".dll");
						}
					}
					else
						primaryOutput = System.IO.Path.Combine(fullPath, System.IO.Path.GetFileNameWithoutExtension(outputFileName) + ".dll");
					break;
				}
				default:
					throw new Exception("Unsupported project type.");
			}
			return primaryOutput;
		}

		/// <summary>
		/// This returns the first non-empty OutputPath found inside a PropertyGroup whose Condition
		/// mentions the configuration name. It returns an empty string if none is found or on any
		/// error.
		/// </summary>
		private string GetChromeOutputPath(string fullPath, string configuration)
		{
			bool inConfiguration = false;
			XmlTextReader reader = null;
			try
			{
				reader = new XmlTextReader(fullPath);
				reader.XmlResolver = null;
				reader.MoveToContent();
				reader.Read();
				while (!reader.EOF)
				{
					reader.Read();
					reader.MoveToContent();
					if (reader.NodeType == XmlNodeType.Element)
					{
						if (NativeMethods.CompareOBDELIXStrings(reader.Name, "PropertyGroup"))
						{
							// Each PropertyGroup resets the flag, so an OutputPath is only taken
							// from the group currently being read.
							inConfiguration = false;
							if (reader.HasAttributes)
							{
								string condition = reader.GetAttribute("Condition");
								// The condition requires an index greater than 0, not 0 or more,
								// so a match at the very start of the Condition text is not
								// counted. A PropertyGroup with attributes but no Condition passes
								// null here, which throws and ends the search with an empty
								// result.
								if (NativeMethods.IndexOfOBDELIXString(condition, configuration) > 0)
									inConfiguration = true;
							}
						}
						else if (inConfiguration && NativeMethods.CompareOBDELIXStrings(reader.Name, "OutputPath"))
						{
							if (!reader.IsEmptyElement)
								return reader.ReadElementString();
						}
					}
				}
			}
			catch
			{ }
			finally
			{
				if (reader != null)
					reader.Close();
			}
			return string.Empty;
		}

		/// <summary>
		/// This handler cleans the selected project's build output before the default command runs.
		/// CancelDefault is always false, so the built-in command still runs afterwards.
		/// </summary>
		private void CleanBeforeExecute(string Guid, int ID, object CustomIn, object CustomOut, ref bool CancelDefault)
		{
			CancelDefault = false;
			bool visible = true;
			_DTE dteObj = null;
			EnvDTE.Project project = null;
			try
			{
				if (this.IsEnabled(ref dteObj, ref visible, ref project))
				{
					this.mode = OBDELIXMode.Clean;
					this.currentProject = project;
					this.currentProjectKind = NativeMethods.ToUpperOBDELIXString(this.currentProject.Kind);
					SolutionBuild solBuild = dteObj.Solution.SolutionBuild;
					this.primaryOutput = this.GetPrimaryOutput(project, solBuild);
					if (System.IO.File.Exists(this.primaryOutput))
					{
						// The configuration name is taken from the solution build, not the
						// project, so the cleaner sees the solution-level configuration.
						this.currentConfigurationName = (((EnvDTE.Solution)this.currentProject.DTE.Solution).SolutionBuild as SolutionBuild).ActiveConfiguration.Name;
						switch (this.currentProjectKind)
						{
							case "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}" :
							case "{E6FDF86B-F3D1-11D4-8576-0002A516ECE8}" :
							case "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}" :
								this.currentProjectFolder = System.IO.Path.GetDirectoryName(this.currentProject.FullName);
								break;
							default:
								// Only these three kinds reach the cleaner here. The Prism kind is
								// handled by Exec instead.
								throw new Exception("Unsupported project type.");
						}
						ControlsCleaner.Execute(this.primaryOutput, this.mode, this.currentProjectKind, this.currentConfigurationName,
							this.currentProjectFolder, this.application.MainWindow.HWnd.ToInt32(), this.GetOfficeVersion(project) == 11);
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, ex.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				// The mode and output are reset in every case so that a failed clean does not
				// leave the package in Clean mode.
				this.mode = OBDELIXMode.Unknown;
				this.primaryOutput = String.Empty;
			}
		}
		private bool IsValidVSTO3Project(EnvDTE.Project project)
		{
			return false;
		}
		private void SaveSolution()
		{
			Command commandRebuildAll = null;
			try
			{
				commandRebuildAll = this.application.Commands.Item("File.SaveAll", -1);
			}
			catch
			{ }

			if (commandRebuildAll != null && commandRebuildAll.IsAvailable)
			{
				this.application.ExecuteCommand("File.SaveAll", "");
			}
		}
		/// <summary>
		/// Visual Studio has sited the package: it takes the IDE, loads the About box's resource
		/// library as a data file, and hooks the IDE's clean and build commands.
		/// </summary>
		protected override void Initialize()
		{
			using (ServiceProvider serviceProvider = new ServiceProvider(GetService(typeof(IOleServiceProvider)) as IOleServiceProvider))
				this.application = serviceProvider.GetService(typeof(_DTE)) as _DTE;
			this.rootPath = Path.GetDirectoryName(new Uri(GetType().Assembly.CodeBase).LocalPath);
			this.fullDllName = Path.Combine(Path.Combine(this.rootPath, this.relativePath), this.dllName);
			try
			{
				this.hDllModule = LoadLibraryEx(this.fullDllName, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
			}
			catch (EntryPointNotFoundException)
			{
				// No Win32 loader (Mono): the About box strings stay empty.
			}

			// The clean and build commands of the IDE's standard command set, on the context
			// menu (CTX), the selection (PRJ) and the solution (SLN).
			const string vsStd97 = "{5EFC7975-14BC-11CF-9B2B-00AA00573819}";
			Events events = this.application.Events;
			this.cleanCTXEvents = events.get_CommandEvents(vsStd97, 895);
			this.cleanPRJEvents = events.get_CommandEvents(vsStd97, 889);
			this.cleanCTXEvents.BeforeExecute += new _dispCommandEvents_BeforeExecuteEventHandler(this.CleanBeforeExecute);
			this.cleanPRJEvents.BeforeExecute += new _dispCommandEvents_BeforeExecuteEventHandler(this.CleanBeforeExecute);
			this.buildCTXEvents = events.get_CommandEvents(vsStd97, 892);
			this.rebuildCTXEvents = events.get_CommandEvents(vsStd97, 893);
			this.buildPRJEvents = events.get_CommandEvents(vsStd97, 886);
			this.rebuildPRJEvents = events.get_CommandEvents(vsStd97, 887);
			this.buildSLNEvents = events.get_CommandEvents(vsStd97, 882);
			this.rebuildSLNEvents = events.get_CommandEvents(vsStd97, 883);
			foreach (CommandEvents build in new CommandEvents[] { this.buildCTXEvents, this.rebuildCTXEvents,
				this.buildPRJEvents, this.rebuildPRJEvents, this.buildSLNEvents, this.rebuildSLNEvents })
				build.BeforeExecute += new _dispCommandEvents_BeforeExecuteEventHandler(this.BuildBeforeExecute);
			this.vstoBuildEvents = events.BuildEvents;
			this.vstoBuildEvents.OnBuildProjConfigDone += new _dispBuildEvents_OnBuildProjConfigDoneEventHandler(this.BuildProjConfigDone);
		}

		/// <summary>
		/// Before the IDE builds the solution or the selection, the VSTO projects among them are
		/// remembered, so that their primary output is registered once they are built.
		/// </summary>
		private void BuildBeforeExecute(string Guid, int ID, object CustomIn, object CustomOut, ref bool CancelDefault)
		{
			CancelDefault = false;
			this.mode = OBDELIXMode.Register;
			this.slnProjects = new ArrayList();
			IEnumerable projects = (ID == 882 || ID == 883) ? (IEnumerable)this.application.Solution.Projects : (IEnumerable)this.application.ActiveSolutionProjects;
			foreach (Project project in projects)
			{
				if (this.GetOfficeVersion(project) > 0)
					this.slnProjects.Add(project);
			}
		}

		/// <summary>
		/// After a remembered project is built, its primary output is registered in a separate
		/// application domain, with a code group for Office 2003 projects.
		/// </summary>
		private void BuildProjConfigDone(string Project, string ProjectConfig, string Platform, string SolutionConfig, bool Success)
		{
			if (this.mode != OBDELIXMode.Register || !Success)
				return;
			try
			{
				foreach (Project project in this.slnProjects)
				{
					if (project.UniqueName == Project)
					{
						this.primaryOutput = this.GetPrimaryOutput(project, this.application.Solution.SolutionBuild);
						if (System.IO.File.Exists(this.primaryOutput))
							RegistrationRunner.Execute(this.primaryOutput, this.Handle.ToInt32(), this.mode, this.GetOfficeVersion(project) == 11);
					}
				}
			}
			catch (Exception ex)
			{
				NativeMethods.DoError(this, ex);
			}
		}

		#region Overrides

		/// <summary>
		/// Resets the default settings owned by this package.
		/// </summary>
		/// <param name="flags">Flags that determine which settings should be reset. Valid values are defined as __VSPKGRESETFLAGS in vsshell.idl.</param>
		/// <remarks>
		/// This method does nothing.
		/// </remarks>
		protected override void ResetDefaults(uint flags)
		{
		}

		/// <summary>
		/// Creates a tool window.
		/// </summary>
		/// <param name="guidPersistenceSlot">
		/// Persistence guid. This guid is used only when you call the ShowToolWindow method on the
		/// IVsUIShell interface to create a frame. You can create a tool window without a frame.
		/// </param>
		/// <returns>E_NOTIMPL, as the package provides no tool windows.</returns>
		protected override int CreateTool(ref Guid guidPersistenceSlot)
		{
			// This is E_NOTIMPL.
			return unchecked((int)0x80004001);
		}

		/// <summary>
		/// Clean up. This override is called by the Dispose method. Here you can dispose any managed or unmanaged resources held by
		/// this object. Call <see cref="Package.Dispose()">Dispose()</see> instead of calling this directly.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The resource module is freed only once and the handle is zeroed, so later resource
			// lookups see no module instead of a dangling handle.
			if (this.hDllModule != IntPtr.Zero)
			{
				FreeLibrary(this.hDllModule);
				this.hDllModule = IntPtr.Zero;
			}
			this.objectList.Clear();
			base.Dispose(disposing);
		}

        /// <summary>
        /// Called when the VSPackage is closed.
        /// </summary>
        /// <returns></returns>
		protected override bool QueryClose()
		{
			return true;
		}
		#endregion

		#region IVsInstalledProduct

		/// <summary>
		/// Retrieves resource ID of the bitmap to show on the splash screen
		/// </summary>
		/// <param name="pIdBmp">[out,retval] Resource ID of bitmap</param>
		/// <returns>S_OK if the method succeeds.</returns>
		public int IdBmpSplash(out uint pIdBmp)
		{
			pIdBmp = 108;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Retrieves the product details to display on the splash screen
		/// </summary>
		/// <param name="pbstrProductDetails">[out,retval] Product details</param>
		/// <returns>S_OK if the method succeeds.</returns>
		public int ProductDetails(out string pbstrProductDetails)
		{
			// Product strings come from the resource library by string id. They are empty if the
			// library is not loaded.
			pbstrProductDetails = GetString("202");
			return VSConstants.S_OK;
		}


		/// <summary>
		/// Retrieves resource ID of the icon to show for this product on the Help About dialog box
		/// </summary>
		/// <param name="pIdIco">[out,retval] Resource ID of icon</param>
		/// <returns>S_OK if the method succeeds.</returns>
		public int IdIcoLogoForAboutbox(out uint pIdIco)
		{
			pIdIco = 108;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Retrieves the official product ID to use in Help About.
		/// </summary>
		/// <param name="pbstrPID">[out,retval] Official product ID that supports alphanumeric, "." and "-"</param>
		/// <returns>S_OK if the method succeeds.</returns>
		public int ProductID(out string pbstrPID)
		{
			pbstrPID = GetString("206");
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Retrieves the product name.
		/// </summary>
		/// <param name="pbstrName">[out,retval] Name of product (localized for each SKU)</param>
		/// <returns>S_OK if the method succeeds</returns>
		public int OfficialName(out string pbstrName)
		{
			pbstrName = GetString("201");
            return VSConstants.S_OK;
		}
		#endregion

		#region Utility_fuctions

		public bool IsIconExists(string name)
		{
			try
			{
				if (this.hDllModule != System.IntPtr.Zero)
				{
					IntPtr resource = FindResource(this.hDllModule, new IntPtr(Convert.ToInt32(name)), ADXVSTOPackage.RT_GROUP_ICON);
					if (resource != System.IntPtr.Zero)
						return true;
				}
			}
			catch
			{}
			return false;
		}
		public bool IsBitmapExists(string id)
		{
			try
			{
				if (this.hDllModule != System.IntPtr.Zero)
				{
					IntPtr resource = FindResource(this.hDllModule, new IntPtr(Convert.ToInt32(id)), ADXVSTOPackage.RT_BITMAP);
					if (resource != System.IntPtr.Zero)
						return true;
				}
			}
			catch
			{}
			return false;
		}
		public bool IsStringExists(string id)
		{
			try
			{
				if (this.hDllModule != System.IntPtr.Zero)
				{
					int resId = Convert.ToInt32(id);
					int ofId = resId % 16;

					// String resources live in blocks of 16 per RT_STRING entry, and block names
					// start at 1. For example, id 202 is in block 202/16+1 = 13, at slot 202%16 =
					// 10.
					IntPtr resource = FindResource(this.hDllModule, new IntPtr((resId / 16) + 1), ADXVSTOPackage.RT_STRING);
					if (resource != System.IntPtr.Zero)
					{
						IntPtr hg = LoadResource(this.hDllModule, resource);
						int len;
						bool result = false;
						IntPtr cur = hg;
						// Each slot holds a 16-bit UTF-16 length followed by that many characters,
						// and an empty slot is just a zero length. The walk has to step through
						// every earlier slot to reach the wanted one.
						for (int i = 0; i < 16; i++)
						{
							if (Marshal.ReadInt16(cur) > 0)
							{
								len = Marshal.ReadInt16(cur);
								if (i == ofId)
								{
									result = true;
									break;
								}
								// This skips the 2-byte length and len*2 bytes of text. For
								// example, len 5 moves 12 bytes ahead.
								cur = new IntPtr(cur.ToInt32() + (len * 2) + 2);
							}
							else
								cur = new IntPtr(cur.ToInt32() + 2);
						}
						FreeResource(hg);
						return result;
					}
				}
			}
			catch
			{}
			return false;
		}
		public Array GetIconNames()
		{
			try
			{
				// objectList is shared by all three enumerations and is cleared first, so each
				// returned array holds only the current type's names. These methods must not run
				// at the same time.
				this.objectList.Clear();
				if (this.hDllModule != System.IntPtr.Zero)
				{
					// The delegate must stay alive while EnumResourceNames runs. Here it is only
					// referenced for the length of the call, which is enough because the
					// enumeration is synchronous.
					ADXVSTOPackage.EnumResourceNames(this.hDllModule, ADXVSTOPackage.RT_GROUP_ICON,
						new ADXVSTOPackage.EnumResNameProc(this.AddResourceName), System.IntPtr.Zero);
					return this.objectList.ToArray();
				}
			}
			catch (Exception ex)
			{
				NativeMethods.DoError(this, ex);
			}
			return null;
		}
		public Array GetBitmapNames()
		{
			try
			{
				this.objectList.Clear();
				if (this.hDllModule != System.IntPtr.Zero)
				{
					ADXVSTOPackage.EnumResourceNames(this.hDllModule, ADXVSTOPackage.RT_BITMAP,
						new ADXVSTOPackage.EnumResNameProc(this.AddResourceName), System.IntPtr.Zero);
					return this.objectList.ToArray();
				}
			}
			catch (Exception ex)
			{
				NativeMethods.DoError(this, ex);
			}
			return null;
		}
		public Array GetStringNames()
		{
			try
			{
				this.objectList.Clear();
				if (this.hDllModule != System.IntPtr.Zero)
				{
					ADXVSTOPackage.EnumResourceNames(this.hDllModule, ADXVSTOPackage.RT_STRING,
						new ADXVSTOPackage.EnumResNameProc(this.AddStringName), System.IntPtr.Zero);
					return this.objectList.ToArray();
				}
			}
			catch (Exception ex)
			{
				NativeMethods.DoError(this, ex);
			}
			return null;
		}
		public System.Drawing.Icon GetIcon(string id)
		{
			try
			{
				if (this.hDllModule != System.IntPtr.Zero)
				{
					IntPtr resource = ADXVSTOPackage.LoadIcon(this.hDllModule, new IntPtr(Convert.ToInt32(id)));
					if (resource == System.IntPtr.Zero)
						throw new System.ComponentModel.Win32Exception();
					// The handle comes from a module loaded as a data file, and hDllModule must
					// stay loaded while the handle is in use. Dispose frees the module.
					return System.Drawing.Icon.FromHandle(resource);
				}
			}
			catch (Exception ex)
			{
				NativeMethods.DoError(this, ex);
			}
			return null;
		}
		public System.Drawing.Bitmap GetBitmap(string id)
		{
			try
			{
				if (this.hDllModule != System.IntPtr.Zero)
				{
					IntPtr resource = ADXVSTOPackage.LoadBitmap(this.hDllModule, new IntPtr(Convert.ToInt32(id)));
					if (resource == System.IntPtr.Zero)
						throw new System.ComponentModel.Win32Exception();
					// FromHbitmap makes a managed copy of the bitmap, so the GDI handle from
					// LoadBitmap is released.
					System.Drawing.Bitmap bitmap = System.Drawing.Image.FromHbitmap(resource);
					ADXVSTOPackage.DeleteObject(resource);
					return bitmap;
				}
			}
			catch (Exception ex)
			{
				NativeMethods.DoError(this, ex);
			}
			return null;
		}
		public string GetString(string id)
		{
			try
			{
				if (this.hDllModule != System.IntPtr.Zero)
				{
					int resId = Convert.ToInt32(id);
					int ofId = resId % 16;

					// This uses the same block arithmetic as IsStringExists. For example, "206"
					// maps to block 13, slot 14.
					IntPtr resource = FindResource(this.hDllModule,
						new IntPtr((resId / 16) + 1), ADXVSTOPackage.RT_STRING);

					if (resource != System.IntPtr.Zero)
					{
						IntPtr hg = LoadResource(this.hDllModule, resource);
						int len;
						string text = string.Empty;
						IntPtr cur = hg;
						for (int i = 0; i < 16; i++)
						{
							if (Marshal.ReadInt16(cur) > 0)
							{
								len = Marshal.ReadInt16(cur);
								// The pointer now sits at the first character, so the copy below
								// reads exactly len UTF-16 units with no terminator.
								cur = new IntPtr(cur.ToInt32() + 2);
								if (i == ofId)
								{
									// The text is not null-terminated, so its length comes only
									// from the prefix. It is multiplied by 2 because each UTF-16
									// unit is two bytes.
									byte[] bytes = new byte[len * 2];
									Marshal.Copy(cur, bytes, 0, bytes.Length);
									text = Encoding.Unicode.GetString(bytes, 0, bytes.Length);
									break;
								}
								cur = new IntPtr(cur.ToInt32() + (len * 2));
							}
							else
								cur = new IntPtr(cur.ToInt32() + 2);
						}
						FreeResource(hg);
						return text;
					}
					else
						throw new System.ComponentModel.Win32Exception();
				}
			}
			catch (Exception ex)
			{
				NativeMethods.DoError(this, ex);
			}
			return String.Empty;
		}
		/// <summary>
		/// This is called once per resource name found. The result holds pName as its numeric text,
		/// so it assumes resources are named by integer ids rather than strings.
		/// </summary>
		private bool AddResourceName(IntPtr hModule, IntPtr pType, IntPtr pName, IntPtr param)
		{
			this.objectList.Add(pName.ToString());
			return true;
		}
		private bool AddStringName(IntPtr hModule, IntPtr pType, IntPtr pName, IntPtr param)
		{
			try
			{
				if (this.hDllModule != System.IntPtr.Zero)
				{
					IntPtr resource = FindResource(this.hDllModule, pName, ADXVSTOPackage.RT_STRING);
					if (resource != System.IntPtr.Zero)
					{
						IntPtr hg = LoadResource(this.hDllModule, resource);
						int len;
						IntPtr cur = hg;
						for (int i = 0; i < 16; i++)
						{
							if (Marshal.ReadInt16(cur) > 0)
							{
								len = Marshal.ReadInt16(cur);
								// This undoes the block mapping to give the string id. For
								// example, block 13, slot 10 gives (13-1)*16+10 = 202.
								this.objectList.Add(((pName.ToInt32() - 1) * 16 + i).ToString());
								cur = new IntPtr(cur.ToInt32() + (len * 2) + 2);
							}
							else
								cur = new IntPtr(cur.ToInt32() + 2);
						}
						FreeResource(hg);
						return true;
					}
				}
			}
			catch
			{}
			return false;
		}
		private IntPtr GetHBitmap(string id)
		{
			try
			{
				if (this.hDllModule != System.IntPtr.Zero)
				{
					IntPtr resource = ADXVSTOPackage.LoadBitmap(this.hDllModule, new IntPtr(Convert.ToInt32(id)));
					if (resource == System.IntPtr.Zero)
						throw new System.ComponentModel.Win32Exception();
					return resource;
				}
			}
			catch (Exception ex)
			{
				NativeMethods.DoError(this, ex);
			}
			return IntPtr.Zero;
		}
		#endregion

		#region Registration
		/// <summary>
		/// Method that is called by regpkg.exe to register a package
		/// </summary>
		/// <param name="t"></param>
		[ComRegisterFunctionAttribute()]
		public static void PackageRegister(Type t)
		{
			string rootPath = String.Empty;
			OBDELIXRegisterLoadKeyAttribute loadKey = null;
			OBDELIXProvideMenuResourceAttribute provideMenu = null;
			OBDELIXPackageRegistrationAttribute packageRegistration = null;
			OBDELIXRegisterAutoLoadAttribute autoLoad = null;
			OBDELIXInstalledProductRegistrationAttribute productReg = null;
			object[] customAttributes = t.GetCustomAttributes(true);

			for (int i = 0; i < customAttributes.Length; i++)
			{
				object customAttribute = customAttributes[i];

				if (customAttribute is OBDELIXInstalledProductRegistrationAttribute)
				{
					productReg = customAttribute as OBDELIXInstalledProductRegistrationAttribute;
				}
				else if (customAttribute is OBDELIXRegisterLoadKeyAttribute)
				{
					loadKey = customAttribute as OBDELIXRegisterLoadKeyAttribute;
				}
				else if (customAttribute is OBDELIXDefaultRegistryRootAttribute)
				{
					rootPath = (customAttribute as OBDELIXDefaultRegistryRootAttribute).Root;
				}
				else if (customAttribute is OBDELIXPackageRegistrationAttribute)
				{
					packageRegistration = customAttribute as OBDELIXPackageRegistrationAttribute;
				}
				else if (customAttribute is OBDELIXProvideMenuResourceAttribute)
				{
					provideMenu = customAttribute as OBDELIXProvideMenuResourceAttribute;
				}
				else if (customAttribute is OBDELIXRegisterAutoLoadAttribute)
				{
					autoLoad = customAttribute as OBDELIXRegisterAutoLoadAttribute;
				}
			}

			// Registration runs only when every required attribute is present on the type.
			// Otherwise nothing is written and no error is shown.
			if((rootPath != string.Empty) && (packageRegistration != null) && 
				(productReg != null) && (loadKey != null) && (provideMenu != null)
				&& (autoLoad != null))
			{
				bool is80 = false, is90 = false;
				using (OBDELIXRegistry rkl = OBDELIXRegistry.LocalMachine.CreateKey(
					@"SOFTWARE\ObroVik\InstalledProducts\VSTO Support for Delphi Prism\"))
				{
					if (rkl.CurrentKey != null)
					{
						// The flags come from the product's install key. A value of exactly 1
						// enables each version's hive, and a missing value counts as 0.
						is80 = ((int)rkl.CurrentKey.GetValue("VS2005", 0) == 1);
						is90 = ((int)rkl.CurrentKey.GetValue("VS2008", 0) == 1);
					}
				}
				if (is80)
				{
					ADXVSTOPackage.RegHive hive = null;
					try
					{
						// The version-specific root is the default root plus "\8.0" for Visual
						// Studio 2005, or "\9.0" for Visual Studio 2008.
						hive = new ADXVSTOPackage.RegHive(rootPath + @"\8.0");
						RegPkgContext context = new RegPkgContext(hive, RegistrationMethod.CodeBase);
						context.SetType(t, "VSTO Support for Delphi Prism");
						
						// Make sure the contained attributes are called.
						packageRegistration.Register(context);
						productReg.Register(context);
						loadKey.Register(context);
						provideMenu.Register(context);
						autoLoad.Register(context);
					}
					finally
					{
						if (hive != null)
							hive.Close();
					}
				}
				if (is90)
				{
					ADXVSTOPackage.RegHive hive = null;
					try
					{
						hive = new ADXVSTOPackage.RegHive(rootPath + @"\9.0");
						RegPkgContext context = new RegPkgContext(hive, RegistrationMethod.CodeBase);
						context.SetType(t, "VSTO Support for Delphi Prism");
						
						// Make sure the contained attributes are called.
						packageRegistration.Register(context);
						productReg.Register(context);
						loadKey.Register(context);
						provideMenu.Register(context);
						autoLoad.Register(context);
					}
					catch (Exception e)
					{
						// Failures for the 9.0 hive are shown rather than thrown, while failures
						// for the 8.0 hive propagate to the caller.
						MessageBox.Show(e.Message);
					}
					finally
					{
						if (hive != null)
							hive.Close();
					}
				}
			}
		}

		/// <summary>
		/// Method that is called by regpkg.exe to unregister a package
		/// </summary>
		/// <param name="t"></param>
		[ComUnregisterFunction()]
		public static void PackageUnregister(Type t)
		{
			string rootPath = String.Empty;
			OBDELIXRegisterLoadKeyAttribute loadKey = null;
			OBDELIXProvideMenuResourceAttribute provideMenu = null;
			OBDELIXPackageRegistrationAttribute packageRegistration = null;
			OBDELIXRegisterAutoLoadAttribute autoLoad = null;
			OBDELIXInstalledProductRegistrationAttribute productReg = null;
			object[] customAttributes = t.GetCustomAttributes(true);

			for (int i = 0; i < customAttributes.Length; i++)
			{
				object customAttribute = customAttributes[i];

				if (customAttribute is OBDELIXInstalledProductRegistrationAttribute)
				{
					productReg = customAttribute as OBDELIXInstalledProductRegistrationAttribute;
				}
				else if (customAttribute is OBDELIXRegisterLoadKeyAttribute)
				{
					loadKey = customAttribute as OBDELIXRegisterLoadKeyAttribute;
				}
				else if (customAttribute is OBDELIXDefaultRegistryRootAttribute)
				{
					rootPath = (customAttribute as OBDELIXDefaultRegistryRootAttribute).Root;
				}
				else if (customAttribute is OBDELIXPackageRegistrationAttribute)
				{
					packageRegistration = customAttribute as OBDELIXPackageRegistrationAttribute;
				}
				else if (customAttribute is OBDELIXProvideMenuResourceAttribute)
				{
					provideMenu = customAttribute as OBDELIXProvideMenuResourceAttribute;
				}
				else if (customAttribute is OBDELIXRegisterAutoLoadAttribute)
				{
					autoLoad = customAttribute as OBDELIXRegisterAutoLoadAttribute;
				}
			}

			if ((rootPath != string.Empty) && (packageRegistration != null) &&
				(productReg != null) && (loadKey != null) && (provideMenu != null) && (autoLoad != null))
			{
				bool is80 = false, is90 = false;
				using (OBDELIXRegistry rkl = OBDELIXRegistry.LocalMachine.CreateKey(
					@"SOFTWARE\ObroVik\InstalledProducts\VSTO Support for Delphi Prism\"))
				{
					if (rkl.CurrentKey != null)
					{
						is80 = ((int)rkl.CurrentKey.GetValue("VS2005", 0) == 1);
						is90 = ((int)rkl.CurrentKey.GetValue("VS2008", 0) == 1);
					}
				}
				if (is80)
				{
					ADXVSTOPackage.RegHive hive = null;
					try
					{
						hive = new ADXVSTOPackage.RegHive(rootPath + @"\8.0");
						RegPkgContext context = new RegPkgContext(hive, RegistrationMethod.CodeBase);
						context.SetType(t, "VSTO Support for Delphi Prism");

						// Make sure the contained attributes are called.
						packageRegistration.Unregister(context);
						productReg.Unregister(context);
						loadKey.Unregister(context);
						provideMenu.Unregister(context);
						autoLoad.Unregister(context);
					}
					finally
					{
						if (hive != null)
							hive.Close();
					}
				}
				if (is90)
				{
					ADXVSTOPackage.RegHive hive = null;
					try
					{
						hive = new ADXVSTOPackage.RegHive(rootPath + @"\9.0");
						RegPkgContext context = new RegPkgContext(hive, RegistrationMethod.CodeBase);
						context.SetType(t, "VSTO Support for Delphi Prism");

						// Make sure the contained attributes are called.
						packageRegistration.Unregister(context);
						productReg.Unregister(context);
						loadKey.Unregister(context);
						provideMenu.Unregister(context);
						autoLoad.Unregister(context);
					}
					finally
					{
						if (hive != null)
							hive.Close();
					}
				}
			}
		}
		#endregion

		#region RegPkgContext

		/// <summary>
		/// This class derived from RegistrationContext implements the RegistrationContext abstract's methods by forwarding them to the
		/// respective calls on a Hive instance. In addition it provides several method to allow initialization of information that
		/// is available at the point where the attributes actually run.
		/// </summary>
		private sealed class RegPkgContext : ADXVSPackageRegistrationAttribute.OBDELIXRegistrationContext
		{
			private Hive hive;
			private Type componentType = null;
			private string componentPath = string.Empty;
			private string inprocServerPath = string.Empty;
			private string codeBase = string.Empty;
			private RegistrationMethod registrationMethod = RegistrationMethod.Default;
			private TextWriter log = null;
			private string componentShortName = string.Empty;

			internal RegPkgContext(Hive hive, RegistrationMethod registraterUsing)
			{
				this.hive = hive;
				this.registrationMethod = registraterUsing;
			}
			public override string ComponentPath
			{
				get
				{
					if (componentPath == string.Empty && componentType != null)
					{
						string assemblyLocation = this.componentType.Assembly.CodeBase;
						// CodeBase is a file URI, and LocalPath turns it into a normal file system
						// path.
						assemblyLocation = new Uri(assemblyLocation).LocalPath;
						assemblyLocation = Path.GetDirectoryName(assemblyLocation);
						this.componentPath = EscapePath(assemblyLocation);
					}

					return this.componentPath;
				}
			}
			public override Type ComponentType
			{
				get { return this.componentType; }
			}
			public override string InprocServerPath
			{
				get
				{
					if (inprocServerPath == string.Empty)
					{
						// The in-process server is the CLR shim in the system folder, since
						// managed packages load through mscoree.
						inprocServerPath = EscapePath(Path.Combine(Environment.GetFolderPath(
							Environment.SpecialFolder.System), "mscoree.dll"));
					}

					return inprocServerPath;
				}
			}
			public override string CodeBase
			{
				get
				{
					if (codeBase == string.Empty && componentType != null)
					{
						Uri u = new Uri(this.componentType.Assembly.CodeBase);
						this.codeBase = EscapePath(u.LocalPath);
					}

					return this.codeBase;
				}
			}
			public override RegistrationMethod RegistrationMethod
			{
				get { return this.registrationMethod; }
			}
			public override TextWriter Log
			{
				get
				{
					if (this.log == null)
					{
						this.log = new StringWriter(CultureInfo.CurrentUICulture);
					}

					return this.log;
				}
			}
			public override ADXVSPackageRegistrationAttribute.Key CreateKey(string name)
			{
				return this.hive.CreateKey(name);
			}
			public override void RemoveKey(string name)
			{
				this.hive.RemoveKey(name);
			}
			public override void RemoveValue(string name, string valuename)
			{
				this.hive.RemoveValue(name, valuename);
			}
			/// <summary>
			/// Certain attribute values have special meaning when the GAC hive is used. Every such value must be escaped before it is
			/// assigned to an MSI property. This method is used for that purpose.
			/// </summary>
			/// <param name="path">Input string.</param>
			/// <returns>Escaped output value.</returns>
			public override string EscapePath(string path)
			{
				// Paths are returned unchanged because this context writes only to the registry,
				// never to MSI.
				return path;
			}
			/// <summary>
			/// Initializes the context with component type and assembly information. Should be used when a VSPackage or satellite DLL is
			/// registered manually as opposed to via RegPkg.exe.
			/// </summary>
			/// <param name="t">Method assumes that <paramref name="t"/> is derived from Package.</param>
			internal void SetType(Type t, string shortName)
			{
				this.componentType = t;
				// Clearing componentPath makes ComponentPath compute again for the new type.
				this.componentPath = string.Empty;
				this.componentShortName = shortName;
			}
			public override string ComponentShortName
			{
				get { return this.componentShortName; }
			}
		}
		#endregion

		#region RegHive

		/// <summary>
		/// Abstract class that provides an interface to the common behavior of registry and MSI hive of the VSRegPkg utility.
		/// </summary>
		private abstract class Hive
		{
			/// Protected constructor used by the inherited classes.
			protected Hive()
			{
			}
			/// <summary>
			/// Creates a key at the registry/MSI root hive.
			/// </summary>
			/// <param name="name">Name of the key to be created.</param>
			/// <returns>A key wrapper.</returns>
			public abstract ADXVSPackageRegistrationAttribute.Key CreateKey(string name);
			public abstract string Root
			{
				get;
			}
			public abstract bool UseMsi
			{
				get;
			}
			/// <summary>
			/// Removes the specified key.
			/// </summary>
			/// <param name="name">Name of the key to be removed.</param>
			public abstract void RemoveKey(string name);
			/// <summary>
			/// Removes the registry value.
			/// </summary>
			/// <param name="name">The name of the key where value is.</param>
			/// <param name="valuename">Name of the registry value to be removed.</param>
			public abstract void RemoveValue(string name, string valuename);
		}

		/// <summary>
		/// This class derives from Hive and implements its methods by forwarding them onto a OBDELIXRegistry object.
		/// </summary>
		private sealed class RegHive : Hive
		{
			private OBDELIXRegistry root;
			private string regRoot;
			/// <summary>
			/// Constructor.
			/// </summary>
			/// <param name="regRoot">The registry root the hive should create its tree in.</param>
			public RegHive(string regRoot)
			{
				this.regRoot = regRoot;
				root = OBDELIXRegistry.LocalMachine.CreateKey(regRoot);
			}
			/// <summary>
			/// Registry key acting as hive.
			/// </summary>
			public override string Root
			{
				get { return this.regRoot; }
			}
			/// <summary>
			/// Returns false for registry; true for MSI.
			/// </summary>
			public override bool UseMsi
			{
				get { return false; }
			}
			/// <summary>
			/// Close the underlying key.
			/// </summary>
			public void Close()
			{
				// Only the root key is closed here. Keys created through CreateKey are owned and
				// closed by their RegKey wrappers.
				root.CurrentKey.Close();
			}
			/// <summary>
			/// Create a key at a specfied location.
			/// </summary>
			/// <param name="name">This parameter is expected to be a full relative path from the root. For example: Software\Microsoft.</param>
			/// <returns>An object reference of type ADXVSPackageRegistrationAttribute.Key. Could be null.</returns>
			public override ADXVSPackageRegistrationAttribute.Key CreateKey(string name)
			{
				return new RegKey(OBDELIXRegistry.CreateSubKey(root, name));
			}
			/// <summary>
			/// Remove a key at a specified location.
			/// </summary>
			/// <param name="name">This parameter is expected to be a full relative path from the registry root.</param>
			public override void RemoveKey(string name)
			{
				using (OBDELIXRegistry subkey = OBDELIXRegistry.OpenSubKey(root, name, false))
				{
					if (subkey.CurrentKey != null)
					{
						// The subkey handle is closed before DeleteSubKeyTree so that the tree is
						// not held open while it is deleted.
						subkey.CurrentKey.Close();
						root.CurrentKey.DeleteSubKeyTree(name);
					}
				}
			}
			/// <summary>
			/// Remove a value at a specified location.
			/// </summary>
			/// <param name="name">The name of the key containing the value.</param>
			/// <param name="valuename">The name of the value about to be removed.</param>
			public override void RemoveValue(string name, string valuename)
			{
				using (OBDELIXRegistry subkey = OBDELIXRegistry.OpenSubKey(root, name, true))
				{
					if (subkey.CurrentKey != null)
					{
						subkey.CurrentKey.DeleteValue(valuename, false);
					}
				}
			}
		}
		#endregion

		#region RegKey

		/// <summary>
		/// Thin wrapper around the OBDELIXRegistry class and implements the ADXVSPackageRegistrationAttribute.Key interface.
		/// </summary>
		private sealed class RegKey : ADXVSPackageRegistrationAttribute.Key
		{
			private OBDELIXRegistry key;
			/// <summary>
			/// Constructor that takes the OBDELIXRegistry instance.
			/// </summary>
			/// <param name="key">A valid instance of OBDELIXRegistry.</param>
			internal RegKey(OBDELIXRegistry key)
			{
				this.key = key;
			}
			public override void Close()
			{
				key.CurrentKey.Close();
			}
			public override ADXVSPackageRegistrationAttribute.Key CreateSubkey(string name)
			{
				return new RegKey(OBDELIXRegistry.CreateSubKey(key, name));
			}
			public override void SetValue(string valueName, object value)
			{
				// Convert the value in case it is a short.
				if (value is short)
				{
					// A boxed short is widened to int before it is written.
					value = (int)(short)value;
				}
				key.CurrentKey.SetValue(valueName, value);
			}
		}
		#endregion
	}
	#endregion
}
