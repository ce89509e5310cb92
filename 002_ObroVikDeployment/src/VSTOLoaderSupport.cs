/*
 * Reads a ClickOnce deployment manifest named by command-line style arguments, then registers or
 * unregisters the add-in it describes. ClickOnceRegistrationService parses the mode and path,
 * loads the XML, and pulls out the assembly identity name and the Startup entry-point class. It
 * then passes them to AddinDomainAdapter or AssemblyLoader. Run and ClickOnceRegistrationService_2
 * both wrap it, and the parsed mode and error flag live in fields shared across calls.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;

namespace ObroVik.Deployment {
	/// <summary>
	/// Registers and unregisters add-ins described by a ClickOnce deployment manifest.
	/// </summary>
	public class VSTOLoaderSupport : System.ComponentModel.Component {
		private Mode mode;
		private bool showErrors;
		/// <summary>
		/// Once set by ClickOnceRegistrationService_2, this stays true for every later call on the
		/// same instance.
		/// </summary>
		private bool sameDomain;
	
		#region Constructor
		/// <summary>
		/// Constructor
		/// </summary>
		public VSTOLoaderSupport() {}
		#endregion

		#region Run
		/// <summary>
		/// Runs the Install/Uninstall command.
		/// </summary>
		internal void Run(string[] args, ref Mode m, ref bool displayerrors) {
			// The fields are seeded from the caller, and the finally block copies them back, so
			// the caller sees the parsed values even when registration throws.
			mode = m;
			showErrors = displayerrors;
			try {
				// Flags are 0 here, so AssemblyLoader failures in the non-adapter branch are
				// swallowed.
				ClickOnceRegistrationService(args, 0);
			}
			catch (Exception ex){
				throw new ApplicationException(ex.Message);
			}
			finally {
				m = mode;
				displayerrors = showErrors;
			}
		}
		#endregion

		public void ClickOnceRegistrationService_2(string[] args, int flags) {
			sameDomain = true;
			ClickOnceRegistrationService(args, flags);
		}

		public void ClickOnceRegistrationService(string[] args, int flags) {
			if(args.Length > 0) {
				string fileName = string.Empty;
				// Only a lowercased first argument starting with "/uninstall=" selects Uninstall;
				// anything else, even a bare path, means Install.
				string arg = args[0].ToLower();
				if(Globals.IndexOfOBDELIXString(arg, "/uninstall=") == 0)
					mode = Mode.Uninstall;
				else
					mode = Mode.Install;
				if(args.Length > 1) {
					// Unlike the first argument, this one is not lowercased before the comparison.
					if(Globals.IndexOfOBDELIXString(args[1], "/displayerrors=1") == 0)
						showErrors = true;
				}		
				// For example, "/install=sub/addin.vsto" becomes "sub/addin.vsto", and since it is
				// relative only "addin.vsto" is looked up under the startup folder.
				arg = arg.Replace("/install=", string.Empty);
				arg = arg.Replace("/uninstall=", string.Empty);
				if(Path.IsPathRooted(arg)) 
					fileName = Path.GetFullPath(arg);
				else
					fileName = Path.Combine(Application.StartupPath, Path.GetFileName(arg));
				// If the manifest is missing, the method returns without error.
				if(File.Exists(fileName)){
					System.Xml.XmlNode assemblyIdentityNode;
					System.Xml.XmlDocument doc;
					System.Xml.XmlTextReader reader = null;
					doc = new System.Xml.XmlDocument();
					doc.XmlResolver = null;
					try {
						reader = new System.Xml.XmlTextReader(fileName);
						reader.XmlResolver = null;
						reader.DtdProcessing = System.Xml.DtdProcessing.Ignore;
						doc.Load(reader);
					}
					finally {
						if(reader != null)
							reader.Close();
					}
					System.Xml.XmlNode assemblyNode;
					System.Xml.XmlNode entryPointNode;
					System.Xml.XmlAttribute attribute;
					string assemblypath = string.Empty;
					string startupclass = string.Empty;
					// Only the first assembly element is read, and a later matching child
					// overwrites an earlier value.
					System.Xml.XmlNodeList nl = doc.GetElementsByTagName("assembly");
					if(nl.Count > 0) {
						assemblyNode = nl[0];
						if(assemblyNode.HasChildNodes){
							for(int i = 0; i < assemblyNode.ChildNodes.Count; i++) {
								assemblyIdentityNode = assemblyNode.ChildNodes[i];
								if(Globals.CompareOBDELIXStrings(assemblyIdentityNode.Name, "assemblyIdentity")){
									attribute = assemblyIdentityNode.Attributes["name"];
									if(attribute != null)
										assemblypath = attribute.Value;
								}
								else if(Globals.CompareOBDELIXStrings(assemblyIdentityNode.Name, "asmv2:entryPoint")) {
									attribute = assemblyIdentityNode.Attributes["name"];
									// The entry point counts only when it is named Startup and its
									// first child is clrClassInvocation.
									if(attribute != null && Globals.CompareOBDELIXStrings(attribute.Value, "Startup") && assemblyIdentityNode.HasChildNodes){
										entryPointNode = assemblyIdentityNode.ChildNodes[0];
										if(Globals.CompareOBDELIXStrings(entryPointNode.Name, "asmv2:clrClassInvocation")) {
											attribute = entryPointNode.Attributes["class"];
											if(attribute != null)
												startupclass = attribute.Value;
										}
									}
								}
							}
						}
					}
					// If no name was found, this yields just the manifest's directory.
					assemblypath = Path.Combine(Path.GetDirectoryName(fileName), assemblypath);
					if((int)mode == 0 || sameDomain) {
						AddinDomainAdapter AddinDomain = new AddinDomainAdapter();
						Exception ex = AddinDomain.Register(fileName, assemblypath, startupclass, (int)mode, flags);
						// The adapter reports failure by returning an exception rather than
						// throwing one.
						if(ex != null) {
							throw new ApplicationException(ex.Message);
						}
					}
					else {
						try{
							AssemblyLoader.Register(fileName, assemblypath, startupclass, (int)mode, flags);
						}
						catch(Exception ex){
							// With flags 0, loader errors are ignored.
							if(flags != 0)
								throw new ApplicationException(ex.Message);
						}
					}
				}
			}
		}

		public bool ClickOnceRegisterForComInterop(bool register, string dllType, string dllPath, bool showExceptions, EventHandler closeProgress) {
			AddinDomainAdapter AddinDomain = new AddinDomainAdapter();
			return AddinDomain.ClickOnceRegisterForComInterop(register, dllType, dllPath, showExceptions, closeProgress);
		}
	}
}
