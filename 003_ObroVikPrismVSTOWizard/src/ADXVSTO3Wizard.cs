using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using Microsoft.VisualStudio.TemplateWizard;
using EnvDTE;
using System.Reflection;
using System.Globalization;
using dpplg80;
using TargetApplications = ObroVik.OBDELIXOfficeHostApp;

namespace ObroVik.Prism.VSTO.Wizard
{
    /// <summary>
    /// ComVisible(false) keeps this class out of COM type registration even when the rest of the
    /// assembly is visible to COM; the template engine reaches it through the IWizard interface.
    /// </summary>
    [ComVisible(false)]
    public class ADXVSTO3Wizard : IWizard, IWin32Window
    {
        /// <summary>
        /// This is the IDE automation object, cast from RunStarted's automationObject. Every
        /// registry-root lookup, command, window and solution call goes through it, and Handle
        /// dereferences it, so it must be set before anything else runs.
        /// </summary>
        private DTE application = null;
        /// <summary>
        /// Holds the one project selected in the IDE when the wizard runs as a new item. It is
        /// assigned only on that path and read only while that project is being checked.
        /// </summary>
        private Project currentProject = null;
        /// <summary>
        /// Starts true. Every refusal or failure in RunStarted clears it, and ShouldAddProjectItem
        /// returns the same value for each file the template offers.
        /// </summary>
        private bool shouldAddProjectItem = true;
        /// <summary>
        /// Holds the generated project file path after prj.Save, and is then overwritten with the
        /// solution path when generation finishes.
        /// </summary>
        private string targetProjectPath = string.Empty;
        /// <summary>
        /// Cleared at the start of RunStarted and finally set to the saved solution path. The path
        /// is empty when the new project joined a solution that was already open.
        /// </summary>
        private string targetSolutionPath = string.Empty;
        /// <summary>
        /// The Office major version as a bare number string, such as "12", written by
        /// IsOfficeInstalled. NewProject compares it with "11" and "12" and puts it into registry
        /// paths, the PIA folder and the project file.
        /// </summary>
        private string officeVersion = string.Empty;
        /// <summary>
        /// Taken from the $targetframeworkversion$ replacement, such as "3.5". It fills
        /// %FRAMEWORK_VERSION% in the project file and decides whether System.Core.dll is
        /// referenced.
        /// </summary>
        private string runtimeVersion = string.Empty;
        private CultureInfo wizardLocalization = CultureInfo.InvariantCulture;
        
        public ADXVSTO3Wizard()
        {
        }
        #region IWin32Window Members
        /// <summary>
        /// Lets the wizard act as owner window, so the wizard dialog and its message boxes sit over
        /// the IDE main window. Reading it before RunStarted has assigned application throws a
        /// NullReferenceException.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                return this.application.MainWindow.HWnd;
            }
        }
        #endregion
        #region IWizard Members
        /// <summary>
        /// The IWizard callbacks below are empty. All the work here happens in RunStarted, and its
        /// outcome reaches the template engine through ShouldAddProjectItem.
        /// </summary>
        public void BeforeOpeningFile(ProjectItem projectItem)
        {            
        }
        public void ProjectFinishedGenerating(Project project)
        {
        }
        public void ProjectItemFinishedGenerating(ProjectItem projectItem)
        {
        }
        public void RunFinished()
        {
        }
        /// <summary>
        /// Entry point for both kinds of wizard run. Any exception that escapes the body, including
        /// those thrown inside NewProject, is shown by DoError and also clears
        /// shouldAddProjectItem. A new-item run with zero or several projects selected does nothing
        /// and leaves the flag true.
        /// </summary>
        public void RunStarted(object automationObject, Dictionary<string, string> replacementsDictionary, WizardRunKind runKind, object[] customParams)
        {
            try
            {
                this.targetSolutionPath = string.Empty;
                this.application = automationObject as DTE;
                // The dictionary indexer throws KeyNotFoundException if the template supplies no
                // such key, and the run then ends in the outer catch with the flag cleared.
                this.runtimeVersion = replacementsDictionary["$targetframeworkversion$"];

                string oxName = string.Empty;
                string registryRoot = this.application.RegistryRoot;
                // Keeps only the last three characters of the registry root: a root ending in
                // VisualStudio\9.0 yields "9.0". The shortened value picks the SDK key below and
                // is passed to IsVSTOInstalled.
                registryRoot = registryRoot.Remove(0, registryRoot.Length - 3);
                // Finds the SDK install folder, which NewProject later receives as sdkRoot to
                // locate Bin\sn.exe. Registry errors are swallowed and leave oxName empty; in that
                // case Path.Combine yields the relative path Bin\sn.exe, which is then looked up
                // from the working folder.
                try
                {
                    // Which key is read depends only on whether the shortened root equals "9.0";
                    // any other value falls through to the .NETFramework key and its
                    // sdkInstallRootv2.0 value.
                    if (Globals.CompareOBDELIXStrings(registryRoot, "9.0"))
                    {
                        using (OBDELIXRegistry regKey = OBDELIXRegistry.LocalMachine.OpenKey("SOFTWARE\\Microsoft\\Microsoft SDKs\\Windows", false))
                        {
                            // CurrentKey is null when the key is absent, and GetValue returns the
                            // empty default when the value name is missing, so oxName is never
                            // null here.
                            if (regKey.CurrentKey != null)
                                oxName = (string)regKey.CurrentKey.GetValue("CurrentInstallFolder", string.Empty);
                        }
                    }
                    else
                    {
                        using (OBDELIXRegistry regKey = OBDELIXRegistry.LocalMachine.OpenKey("SOFTWARE\\Microsoft\\.NETFramework", false))
                        {
                            if (regKey.CurrentKey != null)
                                oxName = (string)regKey.CurrentKey.GetValue("sdkInstallRootv2.0", string.Empty);
                        }
                    }
                }
                catch { }

                if (runKind == WizardRunKind.AsNewProject)
		{
                    // The project is made for the installed Office version, as an added item is
                    // checked against it.
                    this.IsOfficeInstalled(ref this.officeVersion);
                    // $destinationdirectory$ is the project folder and $solutiondirectory$ the
                    // solution folder. Comparing their full paths tells whether the project shares
                    // its folder with the solution.
                    string projectDirectory = replacementsDictionary["$destinationdirectory$"];
                    string solutionDirectory = replacementsDictionary["$solutiondirectory$"];
                    // The solution-name argument is empty when both folders resolve to the same
                    // path. Otherwise it is the last folder name of the solution directory: a
                    // solution directory ending in Sol\ with a project directory Sol\Addin1 gives
                    // Sol. TrimEnd removes the trailing separator first, because GetFileName would
                    // return an empty string with it present. runSilent is always passed as false.
                    this.NewProject(OBDELIXNewProjectType.Addin, replacementsDictionary["$projectname$"], projectDirectory,
                        replacementsDictionary["$installpath$"], Convert.ToBoolean(replacementsDictionary["$exclusiveproject$"]),
                        Path.GetFullPath(solutionDirectory) == Path.GetFullPath(projectDirectory) ? string.Empty : Path.GetFileName(solutionDirectory.TrimEnd('\\', '/')),
                        false, oxName);
                }
                else if (runKind == WizardRunKind.AsNewItem)
                {
                    // ActiveSolutionProjects returns an object array of the projects selected in
                    // Solution Explorer. The item is checked only when exactly one project is
                    // selected; otherwise this branch does nothing.
                    Array prjs = this.application.ActiveSolutionProjects as Array;
                    if (prjs.Length == 1)
                    {
                        // GetValue(0) reads the first element because this array is zero-based,
                        // unlike the one-based DTE collections used later.
                        this.currentProject = prjs.GetValue(0) as Project;
                        // The project's Kind GUID must match this value as judged by
                        // Globals.CompareOBDELIXStrings. Any other project kind gets the
                        // "Unsupported project type" message below.
                        if (Globals.CompareOBDELIXStrings(this.currentProject.Kind, "{656346D9-4656-40DA-A068-22D5425D4639}"))
                        {
                            // The checks run in a fixed order: tools installed, Office installed,
                            // project file type, then host application. The first failure shows
                            // its message, clears the flag and returns, so the later checks and
                            // their side effects do not run.
                            if (!this.IsVSTOInstalled(registryRoot))
                            {
                                MessageBox.Show("The 'Microsoft Visual Studio Tools for Office' product is not installed.", "VSTO Support for Delphi Prism", 
                                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                this.shouldAddProjectItem = false;
                                return;
                            }
                            // Besides the yes/no answer, this call overwrites the officeVersion
                            // field with the last CurVer number it read, even when the answer is
                            // false.
                            if (!this.IsOfficeInstalled(ref this.officeVersion))
                            {
		   	        MessageBox.Show("The supported version of Microsoft Office is not installed.", "VSTO Support for Delphi Prism", 
                                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                this.shouldAddProjectItem = false;
                                return;
                            }
                            // Reads the project file from disk by its full path, so only what was
                            // last saved is checked, not unsaved edits held by the IDE.
                            if (!this.IsVSTO3AddInProject(this.currentProject.FullName))
                            {
                                MessageBox.Show("The wrong project type.", "VSTO Support for Delphi Prism", 
                                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                this.shouldAddProjectItem = false;
                                return;
                            }
                            string appType = string.Empty;
                            string hostName = string.Empty;
                            string canonicalName = string.Empty;
                            string productGuid = string.Empty;
                            // This local shadows the officeVersion field. The version read from
                            // the project file therefore leaves the installed version kept for
                            // NewProject unchanged.
                            string officeVersion = string.Empty;
                            // When the project file has no Host element after ProjectProperties,
                            // GetExtension returns false, the host check below is skipped, and the
                            // item is allowed.
                            if (this.GetExtension(this.currentProject.FullName, ref appType,
                                ref hostName, ref canonicalName, ref productGuid, ref officeVersion))
                            {
                                double dVer = 0;
                                try
                                {
                                    dVer = Convert.ToDouble(officeVersion);
                                }
                                catch
                                {
                                }
                                // Only an Outlook project at version 12 or higher passes.
                                // ApplicationType "outlook" with "12.0" passes, while "excel" with
                                // "12.0", or "outlook" with "11.0", gets the wrong-target message.
                                if (!NativeMethods.CompareOBDELIXStrings(appType, "outlook") || dVer < 12)
                                {
                                    MessageBox.Show("The wrong target application.", "VSTO Support for Delphi Prism", 
                                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                    this.shouldAddProjectItem = false;
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // Reached when the single selected project has some other Kind. The
                            // flag is cleared but there is no return, which changes nothing since
                            // no code follows in this method.
                            MessageBox.Show("Unsupported project type.", "VSTO Support for Delphi Prism", 
                                MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            this.shouldAddProjectItem = false;
                        }
                    }
                }
                else
                {
                    // Any run kind other than new project or new item, such as a multi-project
                    // run, is refused with a message and the flag cleared.
                    MessageBox.Show("Unsupported wizard type.", "VSTO Support for Delphi Prism", 
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    this.shouldAddProjectItem = false;
                }
            }
            catch (Exception exc)
            {
                // DoError shows the exception dialog. Clearing the flag afterwards makes
                // ShouldAddProjectItem report false for every file once something has failed.
                DoError(this, exc);
                this.shouldAddProjectItem = false;
            }
        }
        /// <summary>
        /// Shared error reporter. The headline names the sender's full type name, and the body text
        /// differs only in whether the sender is this wizard or some other object. The sender must
        /// not be null, since GetType is called on it.
        /// </summary>
        internal static void DoError(object sender, Exception e)
        {
            string message;
            if (sender is ADXVSTO3Wizard)
                message = "Error occured in the code of VSTO Support for Delphi Prism" +
                    " Wizard library. See 'Details' section to get more detailed information about the error.";
            else
                message = "Error occured in the code of VSTO Support for Delphi Prism" +
                    " Package library. See 'Details' section to get more detailed information about the error.";

            OBDELIXExceptionManager.ShowDialog(
                string.Format("{0} error: the wizard has fired an exception. ", sender.GetType().FullName), 
                message, e, MessageBoxButtons.OK, MessageBoxIcon.Hand, OBDELIXExceptionManager.UserErrorDefaultButton.Default);
        }
        /// <summary>
        /// Gives the same answer for every file path: false once RunStarted refused the item or
        /// failed, otherwise true.
        /// </summary>
        public bool ShouldAddProjectItem(string filePath)
        {
            return this.shouldAddProjectItem;
        }
        #endregion

        /// <summary>
        /// Takes the three-character version string from RunStarted and looks for a registered
        /// package under that Visual Studio version's Packages key. Only "9.0" selects the first
        /// GUID; any other version uses the second. The result is true only for a non-empty
        /// InprocServer32 value; a missing key, a missing value or a registry error gives false.
        /// </summary>
        private bool IsVSTOInstalled(string vsVersion)
        {
            try
            {
                if (NativeMethods.CompareOBDELIXStrings(vsVersion, "9.0"))
                {
                    using (OBDELIXRegistry regKey = OBDELIXRegistry.LocalMachine.OpenKey("Software\\Microsoft\\VisualStudio\\" +
                      vsVersion + "\\Packages\\{D26B5834-CA88-4677-912A-EF20D6C4D589}", false))
                    {
                        if (regKey.CurrentKey != null)
                        {
                            string s = (string)regKey.CurrentKey.GetValue("InprocServer32", string.Empty);
                            if (!string.IsNullOrEmpty(s))
                                return true;
                        }
                    }
                }
                else
                {
                    using (OBDELIXRegistry regKey = OBDELIXRegistry.LocalMachine.OpenKey("Software\\Microsoft\\VisualStudio\\" + 
                        vsVersion + "\\Packages\\{B3B1084D-C66C-4f4c-B279-5C1BA6092AFB}", false))
                    {
                        if (regKey.CurrentKey != null)
                        {
                            string s = (string)regKey.CurrentKey.GetValue("InprocServer32", string.Empty);
                            if (!string.IsNullOrEmpty(s))
                                return true;
                        }
                    }
                }
            }
            catch { };
            return false;
        }
        /// <summary>
        /// Looks for the current version of Excel, then Word, then Outlook under HKEY_CLASSES_ROOT,
        /// and returns true at the first one of 11 or higher. The version parameter is overwritten
        /// with each number read, so on false it holds the last number found, or stays unchanged
        /// when none of the keys exists.
        /// </summary>
        private bool IsOfficeInstalled(ref string version)
        {
            try
            {
                using (OBDELIXRegistry regKey = OBDELIXRegistry.ClassesRoot.OpenKey("Excel.Application\\CurVer", false))
                {
                    if (regKey.CurrentKey != null)
                    {
                        // The key's default value names the versioned ProgID. If that value is
                        // missing, "Excel.Application.9" is used instead, which yields 9 and fails
                        // the test.
                        version = regKey.CurrentKey.GetValue("", "Excel.Application.9").ToString();
                        int dotIndex = version.LastIndexOf(".");
                        if (dotIndex >= 0)
                        {
                            // Keeps only the text after the last dot, so "Excel.Application.12"
                            // becomes "12" and passes because 12 >= 11. A non-numeric tail makes
                            // Convert.ToInt32 throw, and the outer catch then returns false
                            // without trying the remaining applications.
                            version = version.Remove(0, dotIndex + 1);
                            if (Convert.ToInt32(version) >= 11)
                                return true;
                        }
                    }
                }
                // Reached only when Excel is missing or older than 11. Word's CurVer is parsed the
                // same way and overwrites version again.
                using (OBDELIXRegistry regKey = OBDELIXRegistry.ClassesRoot.OpenKey("Word.Application\\CurVer", false))
                {
                    if (regKey.CurrentKey != null)
                    {
                        version = regKey.CurrentKey.GetValue("", "Word.Application.9").ToString();
                        int dotIndex = version.LastIndexOf(".");
                        if (dotIndex >= 0)
                        {
                            version = version.Remove(0, dotIndex + 1);
                            if (Convert.ToInt32(version) >= 11)
                                return true;
                        }
                    }
                }
                // Checked last: Outlook, using the same parsing and the same threshold of 11.
                using (OBDELIXRegistry regKey = OBDELIXRegistry.ClassesRoot.OpenKey("Outlook.Application\\CurVer", false))
                {
                    if (regKey.CurrentKey != null)
                    {
                        version = regKey.CurrentKey.GetValue("", "Outlook.Application.9").ToString();
                        int dotIndex = version.LastIndexOf(".");
                        if (dotIndex >= 0)
                        {
                            version = version.Remove(0, dotIndex + 1);
                            if (Convert.ToInt32(version) >= 11)
                                return true;
                        }
                    }
                }
            }
            catch { };
            return false;
        }
        /// <summary>
        /// Scans the project file element by element to decide whether this wizard accepts it as an
        /// add-in project. An Import whose Project attribute contains "OfficeTools2" returns false
        /// at once. Inside ProjectExtensions, a HostPackage equal to one of four GUIDs returns true
        /// at once; otherwise a Product element with a non-empty Code sets the result to true. The
        /// first decisive element wins, so an Import placed before ProjectExtensions is seen first.
        /// File and XML errors are not caught here and reach RunStarted's catch.
        /// </summary>
        private bool IsVSTO3AddInProject(string fileName)
        {
            bool result = false;
            XmlTextReader textReader = null;
            string importStr = string.Empty;
            string aType = string.Empty;
            string productCode = string.Empty;
            try
            {
                textReader = new XmlTextReader(fileName);
                // With no resolver, the reader fetches no external DTD or entity while it reads
                // the project file.
                textReader.XmlResolver = null;
                // MoveToContent lands on the root element and Read steps inside it, so the loop
                // starts at the root's first child and never tests the root itself.
                textReader.MoveToContent();
                textReader.Read();
                while (!textReader.EOF)
                {
                    // Read followed by MoveToContent skips whitespace, comments and processing
                    // instructions. End tags still stop the reader but fail the Element test, so
                    // only start elements are examined.
                    textReader.Read();
                    textReader.MoveToContent();
                    if (textReader.NodeType == XmlNodeType.Element)
                    {
                        if (NativeMethods.CompareOBDELIXStrings(textReader.Name, "ProjectExtensions"))
                        {
                            // ReadToFollowing searches forward through the rest of the document,
                            // not just this section. It leaves the reader on the element it finds,
                            // so that element's attributes can be read next.
                            if (textReader.ReadToFollowing("ProjectProperties"))
                            {
                                // GetAttribute returns null when HostPackage is absent; the
                                // IsNullOrEmpty test handles that before the GUID comparisons.
                                aType = textReader.GetAttribute("HostPackage");
                                if (!string.IsNullOrEmpty(aType))
                                {
                                    if (NativeMethods.CompareOBDELIXStrings(aType, "{B284B16A-C42C-4438-BDCD-B72F4AC43CFB}") ||
                                        NativeMethods.CompareOBDELIXStrings(aType, "{6CE98B71-D55A-4305-87A8-0D6E368D9600}") ||
                                        NativeMethods.CompareOBDELIXStrings(aType, "{42A976AE-48FF-4603-9794-9AB73A5A4891}") ||
                                        NativeMethods.CompareOBDELIXStrings(aType, "{DF5D6357-F8E9-4257-8E6D-C94FD5C44B29}"))		
                                        return true;
                                }
                                // When HostPackage matched none of the GUIDs, the search goes on
                                // to Host, then VSTO_CompatibleProducts, then its first Product
                                // child. Only that first Product's Code counts.
                                if (textReader.ReadToFollowing("Host"))
                                {
                                    if (textReader.ReadToFollowing("VSTO_CompatibleProducts"))
                                    {
                                        if (textReader.ReadToDescendant("Product"))
                                        {
                                            // A Product without a Code attribute gives null, and
                                            // the result then stays false.
                                            productCode = textReader.GetAttribute("Code");
                                            if (!string.IsNullOrEmpty(productCode))
                                            {
                                                if (!string.IsNullOrEmpty(productCode))
                                                    result = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (NativeMethods.CompareOBDELIXStrings(textReader.Name, "Import"))
                        {
                            importStr = textReader.GetAttribute("Project");
                            if (!string.IsNullOrEmpty(importStr))
                            {
                                // A match anywhere in the import path rejects the project, even if
                                // a later ProjectExtensions section would have accepted it.
                                if (NativeMethods.IndexOfOBDELIXString(importStr, "OfficeTools2") > -1)
                                    return false;
                            }
                        }
                    }
                }
            }
            finally
            {
                // The finally closes the file on every path, including the early returns inside
                // the loop and exceptions thrown while reading.
                if (textReader != null)
                    textReader.Close();
            }
            // Still false here if the end of the file was reached without a decisive element or a
            // Product with a Code.
            return result;
        }
        /// <summary>
        /// Fills the ref parameters from the first ProjectExtensions section: ApplicationType and
        /// OfficeVersion from ProjectProperties, Name from Host, CanonicalName from the first
        /// following HostItem, and the Code of the first Product. It returns true as soon as a Host
        /// element follows ProjectProperties, even if HostItem or Product are missing. Parameters
        /// that are never reached keep their incoming values, and those read from an absent
        /// attribute become null.
        /// </summary>
        private bool GetExtension(string fileName, ref string appType, ref string hostName, 
            ref string canonicalName, ref string productGuid, ref string officeVersion)
        {
            XmlTextReader textReader = null;
            string importStr = string.Empty;
            try
            {
                textReader = new XmlTextReader(fileName);
                textReader.XmlResolver = null;
                textReader.MoveToContent();
                textReader.Read();
                while (!textReader.EOF)
                {
                    textReader.Read();
                    textReader.MoveToContent();
                    if (textReader.NodeType == XmlNodeType.Element)
                    {
                        if (NativeMethods.CompareOBDELIXStrings(textReader.Name, "ProjectExtensions"))
                        {
                            if (textReader.ReadToFollowing("ProjectProperties"))
                            {
                                appType = textReader.GetAttribute("ApplicationType");
                                officeVersion = textReader.GetAttribute("OfficeVersion");
                                if (textReader.ReadToFollowing("Host"))
                                {
                                    hostName = textReader.GetAttribute("Name");
                                    // HostItem is searched before VSTO_CompatibleProducts because
                                    // ReadToFollowing only moves forward. In a file laid out like
                                    // GetChromeTemplate's output HostItem comes first, so swapping
                                    // these two searches would skip it.
                                    if (textReader.ReadToFollowing("HostItem"))
                                        canonicalName = textReader.GetAttribute("CanonicalName");
                                    if (textReader.ReadToFollowing("VSTO_CompatibleProducts"))
                                    {
                                        if (textReader.ReadToDescendant("Product"))
                                        {
                                            productGuid = textReader.GetAttribute("Code");
                                        }
                                    }
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (textReader != null)
                    textReader.Close();
            }
            // Reached when no ProjectExtensions section is followed by both ProjectProperties and
            // Host; the ref parameters may already be partly filled.
            return false;
        }
        /// <summary>
        /// Runs the IDE's File.SaveAll command when that command exists and is available.
        /// Commands.Item throws for an unknown name, hence the first try; errors from running the
        /// command are ignored as well.
        /// </summary>
        private void SaveSolution()
        {
            Command saveAllCommand = null;
            try
            {
                saveAllCommand = this.application.Commands.Item("File.SaveAll", -1);
            }
            catch { };
            if (saveAllCommand != null && saveAllCommand.IsAvailable)
            {
                try
                {
                    this.application.ExecuteCommand("File.SaveAll", "");
                }
                catch { };
            }
        }
        /// <summary>
        /// True when the Projects key for this GUID under the given Visual Studio version has a
        /// non-empty Package value. NewProject uses the answer both to enable the setup checkbox
        /// and to check it.
        /// </summary>
        private bool IsDeploymentAvailable(string vsVersion)
        {
            try
            {
                using (OBDELIXRegistry regKey = OBDELIXRegistry.LocalMachine.OpenKey("Software\\Microsoft\\VisualStudio\\" + 
                    vsVersion + "\\Projects\\{54435603-DBB4-11D2-8724-00A0C9A8B90C}", false))
                {
                    if (regKey.CurrentKey != null)
                    {
                        string s = (string)regKey.CurrentKey.GetValue("Package", string.Empty);
                        if (!string.IsNullOrEmpty(s))
                            return true;
                    }
                }
            }
            catch { };
            return false;
        }
        /// <summary>
        /// Checks that the package with this GUID is registered for the given Visual Studio version
        /// with a major ProductVersion of 3 or more. The version is cut at the invariant decimal
        /// separator, a dot, so "3.1.5" becomes "3" and passes. A missing key or value gives false,
        /// and so does a non-numeric major part, whose exception is caught inside the try.
        /// </summary>
        private bool IsChromeInstalled(string vsVersion)
        {
            try
            {
                using (OBDELIXRegistry regKey = OBDELIXRegistry.LocalMachine.OpenKey("Software\\Microsoft\\VisualStudio\\" + 
                    vsVersion + "\\Packages\\{5133A728-E83E-4C0D-BCB9-AB02B9C172C0}", false))
                {
                    if (regKey.CurrentKey != null)
                    {
                        string s = (string)regKey.CurrentKey.GetValue("ProductVersion", string.Empty);
                        if (!string.IsNullOrEmpty(s))
                        {
                            s = s.Split(NumberFormatInfo.InvariantInfo.NumberDecimalSeparator[0])[0];
                            if (Convert.ToInt32(s) >= 3)
                                return true;
                        }
                    }
                }
            }
            catch { };
            return false;
        }
        /// <summary>
        /// Drives new-project creation. It shows the wizard dialog and, on OK, generates every file
        /// from templates, builds the project file, adds it to a new or open solution, adds
        /// references and opens the ThisAddIn code. It reads the officeVersion and runtimeVersion
        /// fields, so RunStarted must set them first. Exceptions from the dialog setup and from the
        /// TemplateGenerator lookup reach RunStarted; errors during generation are reported through
        /// NativeMethods.DoError and the method carries on.
        /// </summary>
        private void NewProject(OBDELIXNewProjectType prjType, string newProjectName, string newProjectLocation, 
            string vsInstallDiretory, bool exclusiveProject, string newSolutionName, bool runSilent, 
            string sdkRoot)
        {
            OBDELIXProjectLang newProjectLang = OBDELIXProjectLang.CSharp;            
            bool addManifestLocation = true, addBackwardCompatibility = true, deployAsUser = false, 
                deploySetup = true;
            // Cut to the last three characters, as in RunStarted, then handed to the dialog and to
            // the deployment and Chrome registry checks.
            string vsVersion = this.application.RegistryRoot;
            vsVersion = vsVersion.Remove(0, vsVersion.Length - 3);
            // sdkRoot comes from RunStarted's registry read. The value computed here is later
            // replaced by the dialog's user checkbox once the dialog closes.
            deployAsUser = File.Exists(Path.Combine(sdkRoot, "Bin\\sn.exe"));
            OBDELIXWizUI wizard = new OBDELIXWizUI(vsVersion);
            wizard.ProjectType = prjType;            
            // Only the Addin project type sets a caption and note; any other type keeps the
            // dialog's own text.
            switch (prjType)
            {
                case OBDELIXNewProjectType.Addin:
                    wizard.Text = "ObroVik 2008 for Microsoft VSTO Wizard: New Add-in Project";
                    wizard.LbNote.Text = "This will create a Microsoft Office Add-in Project.";
                    break;
            }
            // The setup option is offered, and checked in advance, only where
            // IsDeploymentAvailable finds the deployment project package.
            wizard.ChkSetup.Enabled = this.IsDeploymentAvailable(vsVersion);
            wizard.ChkSetup.Checked = wizard.ChkSetup.Enabled;
            DialogResult result = DialogResult.Cancel;
            // The C# and VB choices are switched off, so the cascade below can only select Chrome.
            // When IsChromeInstalled is false it disables Next instead, leaving Cancel as the only
            // way out.
            wizard.CSharp.Enabled = false;
            wizard.VB.Enabled = false;
            wizard.Chrome.Enabled = this.IsChromeInstalled(vsVersion);
            if (wizard.CSharp.Enabled)
                wizard.CSharp.Checked = true;
            else if (wizard.VB.Enabled)
                wizard.VB.Checked = true;
            else if (wizard.Chrome.Enabled)
                wizard.Chrome.Checked = true;
            else
                wizard.btnNext.Enabled = false;
            // Shown modally with this wizard as owner through IWin32Window. The checkbox states
            // and the chosen application are read once the dialog closes, whatever its result.
            result = wizard.ShowDialog(this);
            deploySetup = wizard.ChkSetup.Checked;
            deployAsUser = wizard.ChkUser.Checked;
            addManifestLocation = wizard.ChkUAC.Checked;
            // The chosen host application drives every per-host value in the OK branch and the
            // host-specific template replacements further down.
            TargetApplications selectedApp = wizard.SupportedApps;
            switch (result)
            {
                // On OK the dialog is disposed at once. The TemplateGenerator type is then looked
                // up by ProgID; a missing registration throws, and the run ends in RunStarted's
                // catch.
                case DialogResult.OK:
                    {
                        string logFileName = "";
                        object xMgr = null;
                        wizard.Dispose();
                        Type xType = NativeMethods.GetTypeFromProgID("ADXVSTOUtils_DelphiPrism.TemplateGenerator", false);
                        if (xType == null)
                            throw new Exception("The TemplateGenerator class is not registered.");
                        string hostAssembly = string.Empty;
                        string hostTypeName = string.Empty;
                        string templateType = string.Empty;
                        string pId = string.Empty;
                        string hostPackage = string.Empty;
                        string itemTemplatesGUID = string.Empty;
                        string debugInfo = string.Empty;
                        string feature = string.Empty;
                        string piaFeature = string.Empty;
                        string references = string.Empty;
                        string startupCode = string.Empty;
                        // Each case fills the strings that replace template placeholders and name
                        // the host's references. InfoPath, Project and Visio leave
                        // itemTemplatesGUID empty, so %SAFE_ITEMTEMPLATES% becomes an empty
                        // attribute. debugInfo includes officeVersion: with "12" and Excel it
                        // reads #Software\Microsoft\Office\12.0\Excel\InstallRoot\Path#excel.exe.
                        // An application outside these cases leaves every string empty.
                        switch (selectedApp)
                        {
                            case TargetApplications.ohaExcel:
                                templateType = "Excel";
                                pId = "Excel";
                                hostAssembly = "Microsoft.Office.Interop.Excel";
                                hostTypeName = "Microsoft.Office.Interop.Excel.Application";
                                hostPackage = "{D2B20FF5-A6E5-47E1-90E8-463C6860CB05}";
                                itemTemplatesGUID = "{147FB6A7-F239-4523-AE65-B6A4E49B361F}";
                                debugInfo = "#Software\\Microsoft\\Office\\" + officeVersion + ".0\\Excel\\InstallRoot\\Path#excel.exe";
                                feature = "EXCELFiles";
                                piaFeature = "EXCEL_PIA";
                                references = "Excel = Microsoft.Office.Interop.Excel";
                                startupCode = "this.Application = (Excel.Application)Microsoft.Office.Tools.Excel.ExcelLocale1033Proxy.Wrap(typeof(Excel.Application), this.Application);";
                                break;
                            case TargetApplications.ohaInfoPath:
                                templateType = "InfoPath";
                                pId = "InfoPath";
                                hostAssembly = "Microsoft.Office.Interop.InfoPath";
                                hostTypeName = "Microsoft.Office.Interop.InfoPath.Application";
                                hostPackage = "{D2B20FF5-A6E5-47E1-90E8-463C6860CB05}";
                                debugInfo = "#Software\\Microsoft\\Office\\" + officeVersion + ".0\\InfoPath\\InstallRoot\\Path#infopath.exe";
                                feature = "XDOCSFiles";
                                piaFeature = "XDocs_PIA";
                                references = "InfoPath = Microsoft.Office.Interop.InfoPath";
                                break;
                            case TargetApplications.ohaOutlook:
                                templateType = "Outlook";
                                pId = "Outlook";
                                hostAssembly = "Microsoft.Office.Interop.Outlook";
                                hostTypeName = "Microsoft.Office.Interop.Outlook.Application";
                                hostPackage = "{D2B20FF5-A6E5-47E1-90E8-463C6860CB05}";
                                itemTemplatesGUID = "{6E5EA054-14B1-4B94-B572-EC515AE24E91}";
                                debugInfo = "#Software\\Microsoft\\Office\\" + officeVersion + ".0\\Outlook\\InstallRoot\\Path#outlook.exe";
                                feature = "OUTLOOKFiles";
                                piaFeature = "Outlook_PIA";
                                references = "Outlook = Microsoft.Office.Interop.Outlook";
                                break;
                            case TargetApplications.ohaPowerPoint:
                                templateType = "PowerPoint";
                                pId = "PowerPoint";
                                hostAssembly = "Microsoft.Office.Interop.PowerPoint";
                                hostTypeName = "Microsoft.Office.Interop.PowerPoint.Application";
                                hostPackage = "{D2B20FF5-A6E5-47E1-90E8-463C6860CB05}";
                                itemTemplatesGUID = "{147FB6A7-F239-4523-AE65-B6A4E49B361F}";
                                debugInfo = "#Software\\Microsoft\\Office\\" + officeVersion + ".0\\PowerPoint\\InstallRoot\\Path#powerpnt.exe";
                                feature = "PPTFiles";
                                piaFeature = "PowerPoint_PIA";
                                references = "PowerPoint = Microsoft.Office.Interop.PowerPoint";
                                break;
                            case TargetApplications.ohaProject:
                                templateType = "Project";
                                // For Project, the host name written into the project file is
                                // MSProject, while the template type and the assembly names use
                                // Project.
                                pId = "MSProject";
                                hostAssembly = "Microsoft.Office.Interop.Project";
                                hostTypeName = "Microsoft.Office.Interop.Project.Application";
                                hostPackage = "{D2B20FF5-A6E5-47E1-90E8-463C6860CB05}";
                                debugInfo = "#Software\\Microsoft\\Office\\" + officeVersion + ".0\\Project\\InstallRoot\\Path#winproj.exe";
                                feature = "PROJECTFiles";
                                piaFeature = "PROJECT_PIA";
                                references = "Project = Microsoft.Office.Interop.MSProject";
                                break;
                            case TargetApplications.ohaVisio:
                                templateType = "Visio";
                                pId = "Visio";
                                hostAssembly = "Microsoft.Office.Interop.Visio";
                                hostTypeName = "Microsoft.Office.Interop.Visio.Application";
                                hostPackage = "{D2B20FF5-A6E5-47E1-90E8-463C6860CB05}";
                                debugInfo = "#Software\\Microsoft\\Office\\" + officeVersion + ".0\\Visio\\InstallRoot\\Path#visio.exe";
                                feature = "VISIOFiles";
                                piaFeature = "Visio_PIA";
                                references = "Visio = Microsoft.Office.Interop.Visio";
                                break;
                            case TargetApplications.ohaWord:
                                templateType = "Word";
                                pId = "Word";
                                hostAssembly = "Microsoft.Office.Interop.Word";
                                hostTypeName = "Microsoft.Office.Interop.Word.Application";
                                hostPackage = "{D2B20FF5-A6E5-47E1-90E8-463C6860CB05}";
                                itemTemplatesGUID = "{147FB6A7-F239-4523-AE65-B6A4E49B361F}";
                                debugInfo = "#Software\\Microsoft\\Office\\" + officeVersion + ".0\\Word\\InstallRoot\\Path#WINWORD.EXE";
                                feature = "WORDFiles";
                                piaFeature = "WORD_PIA";
                                references = "Word = Microsoft.Office.Interop.Word";
                                break;
                        }
                        // The finally at the end releases the COM TemplateGenerator, whatever
                        // happens during generation and window handling.
                        try
                        {
                            // Late-bound instance of the generator. Every template is fetched by
                            // calling its GetTemplate method through InvokeMember with a numeric
                            // index, and the result is turned into a string.
                            xMgr = Activator.CreateInstance(xType);
                            string moreProjects = "";
                            string solutionPath = string.Empty;
                            Project prj = null;
                            Window win = null;
                            Solution currSolution = this.application.Solution as Solution;
                            // The project name without extension becomes the namespace, the
                            // assembly name, and the base of the .snk, .pfx and project file
                            // names.
                            string projectName = Path.GetFileNameWithoutExtension(newProjectName);
                            if (!Directory.Exists(newProjectLocation))
                                Directory.CreateDirectory(newProjectLocation);
                            // An empty newSolutionName means the project and solution share one
                            // folder. The open solution's name is reused, or the project name when
                            // no solution is open, and an exclusive run creates the solution in
                            // the project folder. A non-empty name puts the solution one level
                            // above the project folder: folder Sol\Addin1 with name Sol gives
                            // Sol\Sol.sln.
                            if (newSolutionName == string.Empty)
                            {
                                if (currSolution.FullName != string.Empty)
                                    newSolutionName = Path.GetFileNameWithoutExtension(currSolution.FullName);
                                else
                                    newSolutionName = newProjectName;
                                if (exclusiveProject)
                                {
                                    // solutionPath records where SaveAs will write the new
                                    // solution once generation is done; it stays empty when no
                                    // solution is created.
                                    solutionPath = Path.Combine(newProjectLocation, newSolutionName + ".sln");
                                    currSolution.Create(newProjectLocation, newSolutionName);
                                }
                            }
                            else
                            {
                                moreProjects = newProjectName + "\\";
                                if (exclusiveProject)
                                {
                                    solutionPath = Path.GetFullPath(Path.Combine(newProjectLocation, "..\\" + newSolutionName + ".sln"));
                                    currSolution.Create(Path.GetFullPath(Path.Combine(newProjectLocation, "..\\")), newSolutionName);
                                }
                            }
                            // Errors inside generation are reported through NativeMethods.DoError
                            // and do not stop the window handling that follows.
                            try
                            {
                                string oString;
                                Array oArray;
                                FileStream pfxFileWriter = null;
                                // Only the Chrome choice changes the language. Otherwise
                                // newProjectLang stays CSharp, and the default branch generates
                                // nothing.
                                if (!wizard.CSharp.Checked && !wizard.VB.Checked && wizard.Chrome.Checked)
                                    newProjectLang = OBDELIXProjectLang.Chrome;
                                switch (newProjectLang)
                                {
                                    default:
                                        break;
                                    // Chrome generation runs in order: output folders, key file,
                                    // source and resource files, certificate, then the project
                                    // file and its references.
                                    case OBDELIXProjectLang.Chrome:
                                        {
                                            oString = string.Empty;
                                            oArray = null;
                                            if (Directory.Exists(newProjectLocation))
                                            {
                                                // Creates the output and Properties folders before
                                                // any file is written; WriteStrings cannot create
                                                // folders, so the Properties files depend on this
                                                // step.
                                                Directory.CreateDirectory(Path.Combine(newProjectLocation, "bin\\Debug"));
                                                Directory.CreateDirectory(Path.Combine(newProjectLocation, "obj\\Debug"));
                                                Directory.CreateDirectory(Path.Combine(newProjectLocation, "Properties"));
                                                string safeSNKFile = string.Empty;
                                                // sn.exe -k writes a new strong-name key pair to
                                                // <project>.snk. CreateSNKFile reports any failure
                                                // itself, and the File.Exists test then leaves
                                                // %SAFE_SNK_FILE% empty when no key was made.
                                                this.CreateSNKFile(Path.Combine(sdkRoot, "Bin\\sn.exe"), newProjectLocation, projectName);
                                                if (File.Exists(Path.Combine(newProjectLocation, projectName + ".snk")))
                                                    safeSNKFile = projectName + ".snk";
                                                // Each template string uses '^' as its line
                                                // separator. After the placeholders are replaced it
                                                // is split into lines and written by WriteStrings,
                                                // one line per element.
                                                oString = Convert.ToString(xType.InvokeMember("GetTemplate",
                                                    BindingFlags.InvokeMethod, null, xMgr, new object[] { 13 }));
                                                oString = oString.Replace("%SAFE_NAMESPACE%", projectName);
                                                // %SAFE_SNK_FILE% becomes the bare file name, for
                                                // example Addin1.snk, or an empty string when no key
                                                // file exists.
                                                oString = oString.Replace("%SAFE_SNK_FILE%", safeSNKFile);							                                                oArray = oString.Split('^');
                                                if (oArray.Length > 0)
                                                    WriteStrings(Path.Combine(newProjectLocation, "Properties\\AssemblyInfo.pas"), oArray as string[]);
                                                // The resource and settings designer files follow
                                                // the same fetch, replace, split and write steps,
                                                // replacing only the namespace.
                                                oString = Convert.ToString(xType.InvokeMember("GetTemplate",
                                                    BindingFlags.InvokeMethod, null, xMgr, new object[] { 14 }));
                                                oString = oString.Replace("%SAFE_NAMESPACE%", projectName);					                                oArray = oString.Split('^');
                                                if (oArray.Length > 0)
                                                    WriteStrings(Path.Combine(newProjectLocation, "Properties\\Resources.Designer.pas"), oArray as string[]);					                                oString = Convert.ToString(xType.InvokeMember("GetTemplate",
                                                    BindingFlags.InvokeMethod, null, xMgr, new object[] { 15 }));	                                    oString = oString.Replace("%SAFE_NAMESPACE%", projectName);					                                oArray = oString.Split('^');
                                                if (oArray.Length > 0)
                                                    WriteStrings(Path.Combine(newProjectLocation, "Properties\\Settings.Designer.pas"), oArray as string[]);
                                                oString = Convert.ToString(xType.InvokeMember("GetTemplate",
                                                    BindingFlags.InvokeMethod, null, xMgr, new object[] { 16 }));
                                                // Resources.resx and Settings.settings get no
                                                // replacements; their templates are written exactly
                                                // as fetched.
                                                oArray = oString.Split('^');
                                                if (oArray.Length > 0)
                                                    WriteStrings(Path.Combine(newProjectLocation, "Properties\\Resources.resx"), oArray as string[]);
                                                oString = Convert.ToString(xType.InvokeMember("GetTemplate",
                                                    BindingFlags.InvokeMethod, null, xMgr, new object[] { 17 }));
                                                oArray = oString.Split('^');
                                                if (oArray.Length > 0)
                                                    WriteStrings(Path.Combine(newProjectLocation, "Properties\\Settings.settings"), oArray as string[]);
                                                // Version "11" takes a different
                                                // ThisAddin.Designer.pas template from every other
                                                // version.
                                                if (officeVersion.Equals("11"))
                                                {
                                                    oString = Convert.ToString(xType.InvokeMember("GetTemplate",
                                                        BindingFlags.InvokeMethod, null, xMgr, new object[] { 29 }));
                                                }
                                                else
                                                {
                                                    oString = Convert.ToString(xType.InvokeMember("GetTemplate",
                                                        BindingFlags.InvokeMethod, null, xMgr, new object[] { 18 }));
                                                }
                                                oString = oString.Replace("%SAFE_NAMESPACE%", projectName);					                                oString = oString.Replace("%SAFE_HOST_ASSEMBLY%", hostAssembly);
                                                oString = oString.Replace("%SAFE_HOST_TYPE%", hostTypeName);
                                                // Project and Visio get no CustomTaskPanes member:
                                                // all five task-pane placeholders are blanked. This
                                                // matches GetThisAddInXML, which declares no
                                                // CustomTaskPanes control for those two hosts.
                                                if (selectedApp == TargetApplications.ohaProject || selectedApp == TargetApplications.ohaVisio)
                                                {
                                                    oString = oString.Replace("%SAFE_CTP_DECL%", string.Empty);
                                                    oString = oString.Replace("%SAFE_CTP_DISPOSE%", string.Empty);
                                                    oString = oString.Replace("%SAFE_CTP_BEGININIT%", string.Empty);
                                                    oString = oString.Replace("%SAFE_CTP_ENDINIT%", string.Empty);
                                                    oString = oString.Replace("%SAFE_CTP_INIT%", string.Empty);
                                                }
                                                else
                                                {
                                                    // For the other hosts the placeholders become Pascal
                                                    // statements that declare the task-pane collection,
                                                    // create it, wrap its initialisation in
                                                    // BeginInit/EndInit and dispose it.
                                                    oString = oString.Replace("%SAFE_CTP_DECL%",
                                                        "CustomTaskPanes: Microsoft.Office.Tools.CustomTaskPaneCollection;");						                                        oString = oString.Replace("%SAFE_CTP_DISPOSE%",
                                                        "self.CustomTaskPanes.Dispose();");						                                        oString = oString.Replace("%SAFE_CTP_BEGININIT%",
                                                        "self.CustomTaskPanes.BeginInit();");						                                        oString = oString.Replace("%SAFE_CTP_ENDINIT%",
                                                        "self.CustomTaskPanes.EndInit();");						                                        oString = oString.Replace("%SAFE_CTP_INIT%",
                                                        "self.CustomTaskPanes := new Microsoft.Office.Tools.CustomTaskPaneCollection(self.ItemProvider, self.HostContext, 'CustomTaskPanes', self, 'CustomTaskPanes');");					                                }
                                                oArray = oString.Split('^');
                                                if (oArray.Length > 0)
                                                    WriteStrings(Path.Combine(newProjectLocation, "ThisAddin.Designer.pas"), oArray as string[]);
                                                // The designer XML comes from GetThisAddInXML rather
                                                // than from the generator, and only its namespace
                                                // placeholder is replaced here.
                                                oString = this.GetThisAddInXML(selectedApp, officeVersion);
                                                oString = oString.Replace("%SAFE_NAMESPACE%", projectName);
                                                oArray = oString.Split('^');
                                                if (oArray.Length > 0)
                                                    WriteStrings(Path.Combine(newProjectLocation, "ThisAddin.Designer.xml"), oArray as string[]);
                                                oString = Convert.ToString(xType.InvokeMember("GetTemplate",
                                                    BindingFlags.InvokeMethod, null, xMgr, new object[] { 19 }));
                                                // The class name in ThisAddIn.pas is set to
                                                // OBDELIXModule, the same name the project file
                                                // gives as DesignableClassName.
                                                oString = oString.Replace("%SAFE_NAMESPACE%", projectName);					                                oString = oString.Replace("%SAFE_CLASS_NAME%", "OBDELIXModule");
                                                oArray = oString.Split('^');
                                                if (oArray.Length > 0)
                                                    WriteStrings(Path.Combine(newProjectLocation, "ThisAddIn.pas"), oArray as string[]);
                                                // Ribbon files are written only for version "12",
                                                // and only for hosts other than InfoPath and Visio.
                                                if (officeVersion.Equals("12"))
                                                {
                                                    if (selectedApp != TargetApplications.ohaInfoPath && selectedApp != TargetApplications.ohaVisio)
                                                    {
                                                        oString = Convert.ToString(xType.InvokeMember("GetTemplate",
                                                            BindingFlags.InvokeMethod, null, xMgr, new object[] { 20 }));
                                                        oString = oString.Replace("%SAFE_NAMESPACE%", projectName);					                                        oString = oString.Replace("%SAFE_CLASS_NAME%", "MyRibbon");
                                                        // %SAFE_RIBBON_TYPE% gets the host's ribbon ID list,
                                                        // and Outlook gets both the compose and the read
                                                        // mail ribbons. Project, or any other host reaching
                                                        // the default, leaves the placeholder unreplaced.
                                                        switch (selectedApp)
                                                        {
                                                            case TargetApplications.ohaExcel:
                                                                oString = oString.Replace("%SAFE_RIBBON_TYPE%", "Microsoft.Excel.Workbook");
                                                                break;
                                                            case TargetApplications.ohaOutlook:
                                                                oString = oString.Replace("%SAFE_RIBBON_TYPE%",
                                                                    "Microsoft.Outlook.Mail.Compose, Microsoft.Outlook.Mail.Read");
                                                                break;
                                                            case TargetApplications.ohaPowerPoint:
                                                                oString = oString.Replace("%SAFE_RIBBON_TYPE%", "Microsoft.PowerPoint.Presentation");
                                                                break;
                                                            case TargetApplications.ohaWord:
                                                                oString = oString.Replace("%SAFE_RIBBON_TYPE%", "Microsoft.Word.Document");
                                                                break;
                                                            default:
                                                                break;
                                                        }
                                                        oArray = oString.Split('^');
                                                        if (oArray.Length > 0)
                                                            WriteStrings(Path.Combine(newProjectLocation, "MyRibbon.Designer.pas"), oArray as string[]);
                                                        oString = Convert.ToString(xType.InvokeMember("GetTemplate",
                                                            BindingFlags.InvokeMethod, null, xMgr, new object[] { 21 }));
                                                        oString = oString.Replace("%SAFE_NAMESPACE%", projectName);					                                        oString = oString.Replace("%SAFE_CLASS_NAME%", "MyRibbon");
                                                        oArray = oString.Split('^');
                                                        if (oArray.Length > 0)
                                                            WriteStrings(Path.Combine(newProjectLocation, "MyRibbon.pas"), oArray as string[]);
                                                    }
                                                }	                                    string cspKey = string.Empty;
                                                // Only version "12" gets a signing certificate. Its
                                                // thumbprint later fills %SAFE_THUMBPRINT% in the
                                                // project file.
                                                if (officeVersion.Equals("12"))
                                                {
                                                    try
                                                    {
                                                        // The key container is named after the current
                                                        // Windows account name. CreateCertificate uses the
                                                        // same name as the certificate's common name.
                                                        CspParameters parameters = new CspParameters();										                    parameters.KeyNumber = unchecked((int)0x00000002);										                    parameters.KeyContainerName = WindowsIdentity.GetCurrent().Name;
                                                        parameters.ProviderType = 1;										                    byte[] cert = CreateCertificate(parameters);
                                                        // FileMode.Create replaces any existing .pfx of the
                                                        // same name. cspKey is set only after the bytes are
                                                        // written, so it stays empty when certificate
                                                        // creation throws.
                                                        pfxFileWriter = new FileStream(Path.Combine(newProjectLocation,
                                                            projectName + ".pfx"), FileMode.Create);										                    pfxFileWriter.Write(cert, 0, cert.Length);
                                                        cspKey = Path.Combine(newProjectLocation, projectName + ".pfx");
                                                    }
                                                    catch (Exception exc)
                                                    {
                                                        // A certificate failure is shown in a message box,
                                                        // and generation goes on without a .pfx.
                                                        MessageBox.Show(this, exc.Message, exc.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                    }
                                                    finally
                                                    {
                                                        if (pfxFileWriter != null)
                                                            pfxFileWriter.Close();
                                                    };
                                                }
                                                // The project file is first written to the user's
                                                // Templates folder under a fixed name, then added to
                                                // the solution as a template and deleted. The folder
                                                // is created if missing, because WriteStrings does
                                                // not create folders.
                                                string emptyProjTemplate = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Templates), "Empty Project.oxygene"));
                                                if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Templates)))
                                                    Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Templates));
                                                // InfoPath, Visio and Office versions other than 12
                                                // get a project file without ribbon entries,
                                                // matching the files written above.
                                                if (selectedApp == TargetApplications.ohaInfoPath || selectedApp == TargetApplications.ohaVisio || !officeVersion.Equals("12"))
                                                    oString = this.GetChromeTemplate(false, officeVersion);
                                                else
                                                    oString = this.GetChromeTemplate(true, officeVersion);
                                                // %FRAMEWORK_VERSION% is replaced only when
                                                // runtimeVersion is non-empty; otherwise the
                                                // placeholder text stays in the project file.
                                                oString = oString.Replace("%PROJECTNAME%", projectName);
                                                if (runtimeVersion != string.Empty)
                                                    oString = oString.Replace("%FRAMEWORK_VERSION%", runtimeVersion);
                                                // These replacements fill the project file from the
                                                // per-host strings chosen earlier. Placeholders
                                                // absent from the chosen layout, such as
                                                // %SAFE_ITEMTEMPLATES% in the "11" layout, are
                                                // simply not found.
                                                oString = oString.Replace("%SAFE_APPTYPE%", templateType);			                                    oString = oString.Replace("%SAFE_HOSTNAME%", pId);
                                                oString = oString.Replace("%SAFE_HOSTPACKAGE%", hostPackage);
                                                oString = oString.Replace("%SAFE_ITEMTEMPLATES%", itemTemplatesGUID);			                                    oString = oString.Replace("%SAFE_DEBUGINFO%", debugInfo);		                                    oString = oString.Replace("%SAFE_NAMESPACE%", projectName);					                                    oString = oString.Replace("%SAFE_FEATURE%", feature);
                                                oString = oString.Replace("%SAFE_PIAFEATURE%", piaFeature);
                                                oString = oString.Replace("%SAFE_OFFICE_VERSION%", officeVersion);
                                                // The thumbprint is read back from the .pfx that was
                                                // written, so it matches the key file named by
                                                // ManifestKeyFile. Without a .pfx, the
                                                // %SAFE_THUMBPRINT% placeholder stays in the text.
                                                if (!string.IsNullOrEmpty(cspKey))
                                                {
                                                    X509Certificate2 foo = new X509Certificate2(Path.Combine(newProjectLocation, projectName + ".pfx"));
                                                    oString = oString.Replace("%SAFE_THUMBPRINT%", foo.Thumbprint);
                                                }
                                                oArray = oString.Split('^');
                                                if (oArray.Length > 0)
                                                    WriteStrings(emptyProjTemplate, oArray as string[]);
                                                // AddFromTemplate copies the template into the
                                                // project folder as <name>_temp.oxygene and adds it
                                                // to the solution, with exclusiveProject passed as
                                                // its Exclusive argument. The template copy is
                                                // deleted only after the add succeeds.
                                                if (File.Exists(emptyProjTemplate))
                                                {
                                                    prj = currSolution.AddFromTemplate(emptyProjTemplate, newProjectLocation, projectName + "_temp.oxygene", exclusiveProject);
                                                    File.Delete(emptyProjTemplate);
                                                }
                                                else
                                                    throw new Exception("Error while creating an empty template of the project.");
                                                if (!Directory.Exists(Path.Combine(newProjectLocation, "Manifests")))
                                                    Directory.CreateDirectory(Path.Combine(newProjectLocation, "Manifests"));
                                                // References are added through late binding on the
                                                // project's automation object: References.Add is
                                                // called with a file or assembly name, then
                                                // CopyLocal is set to false on the returned
                                                // reference. A missing member or a failing Add
                                                // throws into the generation catch, and the
                                                // remaining references are skipped.
                                                object objAddIn = prj.Object;
                                                object objReferences = objAddIn.GetType().InvokeMember("References",
                                                        BindingFlags.GetProperty, null, objAddIn, null);
                                                object objReference = objReferences.GetType().InvokeMember(
                                                        "Add", BindingFlags.InvokeMethod, null, objReferences, new object[] { "Accessibility.dll" });
                                                objReference.GetType().InvokeMember(
                                                        "CopyLocal", BindingFlags.PutDispProperty, null, objReference, new object[] { false });
                                                // System.Core.dll is added only when the target
                                                // framework string is exactly "3.5" as judged by
                                                // CompareOBDELIXStrings.
                                                if (NativeMethods.CompareOBDELIXStrings(this.runtimeVersion, "3.5"))
                                                {
                                                    objReference = objReferences.GetType().InvokeMember(
                                                        "Add", BindingFlags.InvokeMethod, null, objReferences, new object[] { "System.Core.dll" });
                                                    objReference.GetType().InvokeMember(
                                                        "CopyLocal", BindingFlags.PutDispProperty, null, objReference, new object[] { false });
                                                }
                                                objReference = objReferences.GetType().InvokeMember(
                                                        "Add", BindingFlags.InvokeMethod, null, objReferences, new object[] { "System.Design.dll" });
                                                objReference.GetType().InvokeMember(
                                                        "CopyLocal", BindingFlags.PutDispProperty, null, objReference, new object[] { false });
                                                objReference = objReferences.GetType().InvokeMember(
                                                        "Add", BindingFlags.InvokeMethod, null, objReferences, new object[] { "System.Drawing.dll" });
                                                objReference.GetType().InvokeMember(
                                                        "CopyLocal", BindingFlags.PutDispProperty, null, objReference, new object[] { false });
                                                objReference = objReferences.GetType().InvokeMember(
                                                        "Add", BindingFlags.InvokeMethod, null, objReferences, new object[] { "System.Configuration.Install.dll" });
                                                objReference.GetType().InvokeMember(
                                                        "CopyLocal", BindingFlags.PutDispProperty, null, objReference, new object[] { false });
                                                objReference = objReferences.GetType().InvokeMember(
                                                        "Add", BindingFlags.InvokeMethod, null, objReferences, new object[] { "System.Windows.Forms.dll" });
                                                objReference.GetType().InvokeMember(
                                                        "CopyLocal", BindingFlags.PutDispProperty, null, objReference, new object[] { false });
                                                objReference = objReferences.GetType().InvokeMember(
                                                        "Add", BindingFlags.InvokeMethod, null, objReferences, new object[] { "System.Xml.Linq.dll" });
                                                objReference.GetType().InvokeMember(
                                                        "CopyLocal", BindingFlags.PutDispProperty, null, objReference, new object[] { false });
                                                // Version "11" gets the unversioned Office tools
                                                // assemblies; every other version gets the v9.0
                                                // ones.
                                                if (officeVersion.Equals("11"))
                                                {
                                                    objReference = objReferences.GetType().InvokeMember(
                                                        "Add", BindingFlags.InvokeMethod, null, objReferences, new object[] { "Microsoft.Office.Tools.Common" });
                                                    objReference.GetType().InvokeMember(
                                                        "CopyLocal", BindingFlags.PutDispProperty, null, objReference, new object[] { false });
                                                    objReference = objReferences.GetType().InvokeMember(
                                                        "Add", BindingFlags.InvokeMethod, null, objReferences, new object[] { "Microsoft.VisualStudio.Tools.Applications.Runtime" });
                                                    objReference.GetType().InvokeMember(
                                                    "CopyLocal", BindingFlags.PutDispProperty, null, objReference, new object[] { false });
                                                }
                                                else
                                                {
                                                    objReference = objReferences.GetType().InvokeMember(
                                                        "Add", BindingFlags.InvokeMethod, null, objReferences, new object[] { "Microsoft.Office.Tools.Common.v9.0" });
                                                    objReference.GetType().InvokeMember(
                                                        "CopyLocal", BindingFlags.PutDispProperty, null, objReference, new object[] { false });
                                                    objReference = objReferences.GetType().InvokeMember(
                                                        "Add", BindingFlags.InvokeMethod, null, objReferences, new object[] { "Microsoft.Office.Tools.v9.0" });
                                                    objReference.GetType().InvokeMember(
                                                        "CopyLocal", BindingFlags.PutDispProperty, null, objReference, new object[] { false });
                                                    objReference = objReferences.GetType().InvokeMember(
                                                        "Add", BindingFlags.InvokeMethod, null, objReferences, new object[] { "Microsoft.VisualStudio.Tools.Applications.Runtime.v9.0" });
                                                    objReference.GetType().InvokeMember(
                                                        "CopyLocal", BindingFlags.PutDispProperty, null, objReference, new object[] { false });
                                                }
                                                // The PIA folder is found relative to the IDE
                                                // install path: two levels up, then Visual Studio
                                                // Tools for Office\PIA\Office plus the version. An
                                                // install path A\B\C\ with version 12 gives A\Visual
                                                // Studio Tools for Office\PIA\Office12. When that
                                                // folder is missing, Office.dll, stdole.dll and the
                                                // host interop assembly are not referenced.
                                                string PIASource = Path.GetFullPath(Path.Combine(vsInstallDiretory, "..\\..\\"));
                                                PIASource = Path.Combine(PIASource, "Visual Studio Tools for Office\\PIA\\Office" + officeVersion);
                                                if (Directory.Exists(PIASource))
                                                {
                                                    objReference = objReferences.GetType().InvokeMember(
                                                        "Add", BindingFlags.InvokeMethod, null, objReferences, new object[] { Path.Combine(PIASource, "Office.dll") });
                                                    objReference.GetType().InvokeMember(
                                                        "CopyLocal", BindingFlags.PutDispProperty, null, objReference, new object[] { false });
                                                    objReference = objReferences.GetType().InvokeMember(
                                                        "Add", BindingFlags.InvokeMethod, null, objReferences, new object[] { Path.Combine(PIASource, "stdole.dll") });
                                                    objReference.GetType().InvokeMember(
                                                        "CopyLocal", BindingFlags.PutDispProperty, null, objReference, new object[] { false });
                                                    // The host assembly file name is hostAssembly plus
                                                    // .dll, for example
                                                    // Microsoft.Office.Interop.Word.dll for Word.
                                                    objReference = objReferences.GetType().InvokeMember(
                                                        "Add", BindingFlags.InvokeMethod, null, objReferences, new object[] { Path.Combine(PIASource, hostAssembly + ".dll") });
                                                    objReference.GetType().InvokeMember(
                                                        "CopyLocal", BindingFlags.PutDispProperty, null, objReference, new object[] { false });
                                                }
                                                // The project is saved under the same _temp name it
                                                // was added with, inside the project folder.
                                                targetProjectPath = Path.Combine(newProjectLocation, projectName + "_temp.oxygene");
                                                prj.Save(targetProjectPath);
                                            }
                                        }
                                        break;
                                }
                                // solutionPath is empty for a project added to the open solution,
                                // which the IDE keeps and saves.
                                if (solutionPath != string.Empty)
                                    currSolution.SaveAs(solutionPath);
                                // Both fields end up holding the solution path, replacing the
                                // project path recorded above; for a project added to an open
                                // solution, both become empty.
                                targetSolutionPath = targetProjectPath = solutionPath;
                            }
                            catch (Exception exc)
                            {
                                NativeMethods.DoError(this, exc);
                            }
                            // Window handling runs even if generation failed, and its own errors
                            // are reported the same way.
                            try
                            {
                                Window w = null;
                                // DTE window collections are one-based, so i runs from 1 to Count
                                // inclusive. The first window whose Object is an
                                // IVsdFileSystemEditor is closed with its changes saved, and the
                                // loop stops there.
                                for (int i = 1; i <= this.application.Windows.Count; i++)
                                {
                                    w = this.application.Windows.Item(i);
                                    if (w.Object is IVsdFileSystemEditor)
                                    {
                                        w.Close(vsSaveChanges.vsSaveChangesYes);
                                        break;
                                    }
                                }
                                // Solution Explorer is made visible and given focus before the
                                // code window is opened, so the code window ends up in front.
                                Window troubleShooterWin = this.application.Windows.Item(EnvDTE.Constants.vsWindowKindSolutionExplorer);
                                troubleShooterWin.Visible = true;
                                troubleShooterWin.Activate();
                                EnvDTE.ProjectItem prjItem = null;
                                EnvDTE.ProjectItems itemCollection = null;
                                string prefix = "ThisAddIn";
                                // Opens the ThisAddIn code. It looks for a nested item named
                                // "ThisAddIn.h", else for a top-level item whose name without
                                // extension is "ThisAddIn", nested items or not. The outer loop
                                // keeps going after a nested match, because the break only leaves
                                // the inner loop.
                                for (int j = 1; j <= prj.ProjectItems.Count; j++)
                                {
                                    // prj is the project added from the template; its item
                                    // collections are one-based, like the window collection.
                                    prjItem = prj.ProjectItems.Item(j);
                                    itemCollection = prjItem.ProjectItems;
                                    if (itemCollection != null && itemCollection.Count > 0)
                                    {
                                        for (int k = 1; k <= itemCollection.Count; k++)
                                        {
                                            if (NativeMethods.CompareOBDELIXStrings(itemCollection.Item(k).Name, prefix + ".h"))
                                            {
                                                EnvDTE.ProjectItem imP = itemCollection.Item(k);
                                                // The matched item is opened in its code view and
                                                // given focus. win then stays set, which stops the
                                                // top-level name test below for every later item.
                                                win = imP.Open(EnvDTE.Constants.vsViewKindCode);
                                                win.Activate();
                                                break;
                                            }
                                        }
                                    }
                                    if (win == null)
                                    {
                                        if (NativeMethods.CompareOBDELIXStrings(Path.GetFileNameWithoutExtension(prj.ProjectItems.Item(j).Name), prefix))
                                        {
                                            EnvDTE.ProjectItem imP = prj.ProjectItems.Item(j);
                                            win = imP.Open(EnvDTE.Constants.vsViewKindCode);
                                            win.Activate();
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                NativeMethods.DoError(this, exc);
                            }
                        }
                        finally
                        {
                            // The COM TemplateGenerator is released whether generation succeeded
                            // or not; xMgr is still null if CreateInstance itself failed.
                            if (xMgr != null)
                                NativeMethods.ReleaseComObject(xMgr);
                        }
                        break;
                    };
                // Cancel, or any other dialog result, disposes the dialog and creates nothing;
                // shouldAddProjectItem keeps its current value.
                default:
                    wizard.Dispose();
                    break;
            }
        }
        /// <summary>
        /// Returns the designer XML for ThisAddIn and leaves %SAFE_NAMESPACE% for NewProject to
        /// replace. Version "11" gives the root and one Application hostObject with no '^'
        /// separators, so it is written as a single line. Other versions add the IOfficeEntryPoint
        /// interface type and hostControl entries, one per '^'-separated line. An unlisted
        /// application returns only the byte order mark.
        /// </summary>
        private string GetThisAddInXML(TargetApplications appType, string officeVersion)
        {
            // The text starts with the byte order mark, which the UTF-8 writer puts on disk as the
            // bytes 239, 187 and 191.
            string result = char.ConvertFromUtf32(0xFEFF);
            switch (appType)
            {
                case TargetApplications.ohaExcel:
                    if (officeVersion.Equals("11"))
                    {
                        result += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:namespace=\"" +
                            "%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" " +
                            "hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"" +
                            "http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">";
                        result += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" " +
                            "hostitem:type=\"Microsoft.Office.Interop.Excel.Application\" hostitem:cookie=\"Application\" " +
                            "hostitem:modifier=\"Internal\" />";
                        result += "</hostitem:hostItem>";
                    }
                    else
                    {
                        // Outside "11", Excel's host item lists both CustomTaskPanes and
                        // VstoSmartTags controls, each on its own '^'-separated line.
                        result += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" " +
                            "hostitem:interfaceType=\"Microsoft.VisualStudio.Tools.Office.IOfficeEntryPoint\" " +
                            "hostitem:namespace=\"" +
                            "%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" " +
                            "hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"" +
                            "http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">^";
                        result += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" " +
                            "hostitem:type=\"Microsoft.Office.Interop.Excel.Application\" hostitem:cookie=\"Application\" " +
                            "hostitem:modifier=\"Internal\" />^";
                        result += "  <hostitem:hostControl hostitem:name=\"CustomTaskPanes\" " +
                            "hostitem:identifier=\"CustomTaskPanes\" hostitem:type=\"Microsoft.Office.Tools.CustomTaskPaneCollection\" " +
                            "hostitem:primaryCookie=\"CustomTaskPanes\" hostitem:modifier=\"Internal\" />^";
                        result += "  <hostitem:hostControl hostitem:name=\"VstoSmartTags\" " +
                            "hostitem:identifier=\"VstoSmartTags\" hostitem:type=\"Microsoft.Office.Tools.SmartTagCollection\" " +
                            "hostitem:primaryCookie=\"VstoSmartTags\" hostitem:modifier=\"Internal\" />^";
                        result += "</hostitem:hostItem>";
                    }
                    break;
                case TargetApplications.ohaInfoPath:
                    if (officeVersion.Equals("11"))
                    {
                        result += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:namespace=\"" +
                            "%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" " +
                            "hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"" +
                            "http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">";
                        result += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" " +
                            "hostitem:type=\"Microsoft.Office.Interop.InfoPath.Application\" hostitem:cookie=\"Application\" " +
                            "hostitem:modifier=\"Internal\" />";
                        result += "</hostitem:hostItem>";
                    }
                    else
                    {
                        // InfoPath outside "11" declares CustomTaskPanes but has no VstoSmartTags
                        // entry.
                        result += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" " +
                            "hostitem:interfaceType=\"Microsoft.VisualStudio.Tools.Office.IOfficeEntryPoint\" " +
                            "hostitem:namespace=\"" +
                            "%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" " +
                            "hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"" +
                            "http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">^";
                        result += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" " +
                            "hostitem:type=\"Microsoft.Office.Interop.InfoPath.Application\" hostitem:cookie=\"Application\" " +
                            "hostitem:modifier=\"Internal\" />^";
                        result += "  <hostitem:hostControl hostitem:name=\"CustomTaskPanes\" " +
                            "hostitem:identifier=\"CustomTaskPanes\" hostitem:type=\"Microsoft.Office.Tools.CustomTaskPaneCollection\" " +
                            "hostitem:primaryCookie=\"CustomTaskPanes\" hostitem:modifier=\"Internal\" />^";
                        result += "</hostitem:hostItem>";
                    }
                    break;
                case TargetApplications.ohaOutlook:
                    if (officeVersion.Equals("11"))
                    {
                        result += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:namespace=\"" +
                            "%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" " +
                            "hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"" +
                            "http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">";
                        result += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" " +
                            "hostitem:type=\"Microsoft.Office.Interop.Outlook.Application\" hostitem:cookie=\"Application\" " +
                            "hostitem:modifier=\"Internal\" />";
                        result += "</hostitem:hostItem>";
                    }
                    else
                    {
                        // Outlook outside "11" uses the OutlookAddIn base type, unlike the other
                        // hosts, and declares CustomTaskPanes without smart tags.
                        result += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.Outlook.OutlookAddIn\" " +
                            "hostitem:interfaceType=\"Microsoft.VisualStudio.Tools.Office.IOfficeEntryPoint\" hostitem:namespace=\"" +
                            "%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" " +
                            "hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"" +
                            "http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">^";
                        result += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" " +
                            "hostitem:type=\"Microsoft.Office.Interop.Outlook.Application\" hostitem:cookie=\"Application\" " +
                            "hostitem:modifier=\"Internal\" />^";
                        result += "  <hostitem:hostControl hostitem:name=\"CustomTaskPanes\" " +
                            "hostitem:identifier=\"CustomTaskPanes\" hostitem:type=\"Microsoft.Office.Tools.CustomTaskPaneCollection\" " +
                            "hostitem:primaryCookie=\"CustomTaskPanes\" hostitem:modifier=\"Internal\" />^";
                        result += "</hostitem:hostItem>";
                    }
                    break;
                case TargetApplications.ohaPowerPoint:
                    if (officeVersion.Equals("11"))
                    {
                        result += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:namespace=\"" +
                            "%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" " +
                            "hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"" +
                            "http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">";
                        result += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" " +
                            "hostitem:type=\"Microsoft.Office.Interop.PowerPoint.Application\" hostitem:cookie=\"Application\" " +
                            "hostitem:modifier=\"Internal\" />";
                        result += "</hostitem:hostItem>";
                    }
                    else
                    {
                        // PowerPoint outside "11" declares CustomTaskPanes and no smart tags, like
                        // Outlook and InfoPath.
                        result += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" " +
                            "hostitem:interfaceType=\"Microsoft.VisualStudio.Tools.Office.IOfficeEntryPoint\" hostitem:namespace=\"" +
                            "%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" " +
                            "hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"" +
                            "http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">^";
                        result += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" " +
                            "hostitem:type=\"Microsoft.Office.Interop.PowerPoint.Application\" hostitem:cookie=\"Application\" " +
                            "hostitem:modifier=\"Internal\" />^";
                        result += "  <hostitem:hostControl hostitem:name=\"CustomTaskPanes\" " +
                            "hostitem:identifier=\"CustomTaskPanes\" hostitem:type=\"Microsoft.Office.Tools.CustomTaskPaneCollection\" " +
                            "hostitem:primaryCookie=\"CustomTaskPanes\" hostitem:modifier=\"Internal\" />^";
                        result += "</hostitem:hostItem>";
                    }
                    break;
                case TargetApplications.ohaProject:
                    if (officeVersion.Equals("11"))
                    {
                        result += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:namespace=\"" +
                            "%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" " +
                            "hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"" +
                            "http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">";
                        // The Project host object type lives in the MSProject interop namespace.
                        result += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" " +
                            "hostitem:type=\"Microsoft.Office.Interop.MSProject.Application\" hostitem:cookie=\"Application\" " +
                            "hostitem:modifier=\"Internal\" />";
                        result += "</hostitem:hostItem>";
                    }
                    else
                    {
                        // Project and Visio outside "11" list only the Application hostObject,
                        // which matches the task-pane placeholders NewProject blanks for them.
                        result += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" " +
                            "hostitem:interfaceType=\"Microsoft.VisualStudio.Tools.Office.IOfficeEntryPoint\" hostitem:namespace=\"" +
                            "%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" " +
                            "hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"" +
                            "http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">^";
                        result += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" " +
                            "hostitem:type=\"Microsoft.Office.Interop.MSProject.Application\" hostitem:cookie=\"Application\" " +
                            "hostitem:modifier=\"Internal\" />^";
                        result += "</hostitem:hostItem>";
                    }
                    break;
                case TargetApplications.ohaVisio:
                    if (officeVersion.Equals("11"))
                    {
                        result += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:namespace=\"" +
                            "%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" " +
                            "hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"" +
                            "http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">";
                        result += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" " +
                            "hostitem:type=\"Microsoft.Office.Interop.Visio.Application\" hostitem:cookie=\"Application\" " +
                            "hostitem:modifier=\"Internal\" />";
                        result += "</hostitem:hostItem>";
                    }
                    else
                    {
                        result += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" " +
                            "hostitem:interfaceType=\"Microsoft.VisualStudio.Tools.Office.IOfficeEntryPoint\" hostitem:namespace=\"" +
                            "%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" " +
                            "hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"" +
                            "http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">^";
                        result += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" " +
                            "hostitem:type=\"Microsoft.Office.Interop.Visio.Application\" hostitem:cookie=\"Application\" " +
                            "hostitem:modifier=\"Internal\" />^";
                        result += "</hostitem:hostItem>";
                    }
                    break;
                case TargetApplications.ohaWord:
                    if (officeVersion.Equals("11"))
                    {
                        result += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:namespace=\"" +
                            "%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" " +
                            "hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"" +
                            "http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">";
                        result += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" " +
                            "hostitem:type=\"Microsoft.Office.Interop.Word.Application\" hostitem:cookie=\"Application\" " +
                            "hostitem:modifier=\"Internal\" />";
                        result += "</hostitem:hostItem>";
                    }
                    else
                    {
                        // Word outside "11" matches Excel: both CustomTaskPanes and VstoSmartTags
                        // controls follow the Application object.
                        result += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" " +
                            "hostitem:interfaceType=\"Microsoft.VisualStudio.Tools.Office.IOfficeEntryPoint\" " +
                            "hostitem:namespace=\"" +
                            "%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" " +
                            "hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"" +
                            "http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">^";
                        result += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" " +
                            "hostitem:type=\"Microsoft.Office.Interop.Word.Application\" hostitem:cookie=\"Application\" " +
                            "hostitem:modifier=\"Internal\" />^";
                        result += "  <hostitem:hostControl hostitem:name=\"CustomTaskPanes\" " +
                            "hostitem:identifier=\"CustomTaskPanes\" hostitem:type=\"Microsoft.Office.Tools.CustomTaskPaneCollection\" " +
                            "hostitem:primaryCookie=\"CustomTaskPanes\" hostitem:modifier=\"Internal\" />^";
                        result += "  <hostitem:hostControl hostitem:name=\"VstoSmartTags\" " +
                            "hostitem:identifier=\"VstoSmartTags\" hostitem:type=\"Microsoft.Office.Tools.SmartTagCollection\" " +
                            "hostitem:primaryCookie=\"VstoSmartTags\" hostitem:modifier=\"Internal\" />^";
                        result += "</hostitem:hostItem>";
                    }
                    break;
            }
            return result;
        }
        /// <summary>
        /// Builds the MSBuild project file text as '^'-separated lines containing %...%
        /// placeholders that NewProject fills. Version "11" gives a layout that registers the
        /// add-in under the current user and imports the Office2003 targets. Every other version
        /// adds bootstrapper packages, manifest signing with the .pfx and %SAFE_THUMBPRINT%, and an
        /// Office2007 targets import. ribbonSupport adds the two MyRibbon compile items and only
        /// has an effect outside the "11" layout.
        /// </summary>
        private string GetChromeTemplate(bool ribbonSupport, string officeVersion)
        {
            string contents = string.Empty;
            if (officeVersion.Equals("11"))
            {
                contents += "<Project DefaultTargets=\"Build\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\" ToolsVersion=\"3.5\">^";
	            contents += "  <PropertyGroup>^";
	            contents += "    <RootNamespace>%PROJECTNAME%</RootNamespace>^";
	            contents += "    <OutputType>library</OutputType>^";
	            contents += "    <AssemblyName>%PROJECTNAME%</AssemblyName>^";
	            contents += "    <TargetFrameworkVersion>v%FRAMEWORK_VERSION%</TargetFrameworkVersion>^";
	            contents += "    <AllowGlobals>False</AllowGlobals>^";
	            contents += "    <AllowLegacyOutParams>False</AllowLegacyOutParams>^";
	            contents += "    <AllowLegacyCreate>False</AllowLegacyCreate>^";
	            // Configuration defaults to Debug when the build is given none.
	            contents += "    <Configuration Condition=\"'$(Configuration)' == ''\">Debug</Configuration>^";
	            contents += "  </PropertyGroup>^";
	            contents += "  <PropertyGroup>^";
	            // The "11" layout registers the add-in under the current user's Office add-ins key
	            // for the host name, for example Software\Microsoft\Office\Excel\Addins.
	            contents += "    <AddinRegistryHive>CurrentUser</AddinRegistryHive>^";
	            contents += "    <AddinRegistryKey>Software\\Microsoft\\Office\\%SAFE_HOSTNAME%\\Addins</AddinRegistryKey>^";
	            contents += "  </PropertyGroup>^";
	            contents += "  <PropertyGroup Condition=\" '$(Configuration)' == 'Debug' \">^";
	            contents += "    <DefineConstants>DEBUG;TRACE;</DefineConstants>^";
	            contents += "    <OutputPath>.\\bin\\Debug</OutputPath>^";
	            contents += "    <GeneratePDB>True</GeneratePDB>^";
	            contents += "    <GenerateMDB>True</GenerateMDB>^";
	            contents += "  </PropertyGroup>^";
	            contents += "  <PropertyGroup Condition=\" '$(Configuration)' == 'Release' \">^";
	            contents += "    <OutputPath>.\\bin\\Release</OutputPath>^";
	            contents += "    <EnableAsserts>False</EnableAsserts>^";
	            contents += "  </PropertyGroup>^";
	            contents += "  <Import Project=\"$(MSBuildExtensionsPath)\\RemObjects Software\\Oxygene\\RemObjects.Oxygene.targets\" />^";
	            contents += "  <ItemGroup>^";
	            contents += "    <Reference Include=\"mscorlib\">^";
	            contents += "      <HintPath>$(Framework)\\mscorlib.dll</HintPath>^";
	            contents += "    </Reference>^";
	            contents += "    <Reference Include=\"System\">^";
	            contents += "      <HintPath>$(Framework)\\System.dll</HintPath>^";
	            contents += "    </Reference>^";
	            contents += "    <Reference Include=\"System.Data\">^";
	            contents += "      <HintPath>$(Framework)\\System.Data.dll</HintPath>^";
	            contents += "    </Reference>^";
	            contents += "    <Reference Include=\"System.Xml\">^";
	            contents += "      <HintPath>$(Framework)\\System.Xml.dll</HintPath>^";
	            contents += "    </Reference>^";
	            contents += "  </ItemGroup>^";
	            contents += "  <ItemGroup>^";
	            contents += "    <Compile Include=\"Properties\\AssemblyInfo.pas\" />^";
	            contents += "    <EmbeddedResource Include=\"Properties\\Resources.resx\">^";
	            contents += "      <Generator>ResXFileCodeGenerator</Generator>^";
	            contents += "    </EmbeddedResource>^";
	            contents += "    <Compile Include=\"Properties\\Resources.Designer.pas\" />^";
	            contents += "    <None Include=\"Properties\\Settings.settings\">^";
	            contents += "      <Generator>SettingsSingleFileGenerator</Generator>^";
	            contents += "    </None>^";
	            contents += "    <Compile Include=\"Properties\\Settings.Designer.pas\" />^";
	            // These item names must match the files NewProject writes; renaming a generated
	            // file means changing it in both places.
	            contents += "    <Compile Include=\"ThisAddIn.pas\" >^";
	            contents += "      <SubType>Code</SubType>^";
	            contents += "    </Compile>^";
	            contents += "    <None Include=\"ThisAddIn.Designer.xml\">^";
	            contents += "      <DependentUpon>ThisAddIn.pas</DependentUpon>^";
	            contents += "    </None>^";
	            contents += "    <Compile Include=\"ThisAddIn.Designer.pas\">^";
	            contents += "      <DependentUpon>ThisAddIn.Designer.xml</DependentUpon>^";
                contents += "    </Compile>^";
	            // The .snk entry is listed even when sn.exe produced no key file.
	            contents += "    <None Include=\"%PROJECTNAME%.snk\" />^";
	            contents += "    <Compile Include=\"OBDELIXModule.pas\">^";
	            contents += "      <Subtype>Component</Subtype>^";
	            contents += "      <DesignableClassName>%SAFE_NAMESPACE%.OBDELIXModule</DesignableClassName>^";
	            contents += "    </Compile>^";
	            contents += "  </ItemGroup>^";
                // The "11" layout imports the Office2003 targets after the item groups, inside the
                // root element.
                contents += "<Import Project=\"$(MSBuildExtensionsPath)\\Microsoft\\VisualStudio\\v9.0\\OfficeTools\\Microsoft.VisualStudio.Tools.Office.Office2003.targets\" />^";
                contents += "<ProjectExtensions>^";
	            contents += "  <VisualStudio>^";
	            contents += "    <FlavorProperties GUID=\"{BAA0C2D2-18E2-41B9-852F-F413020CAA33}\">^";
	            // ProjectProperties, Host, HostItem and VSTO_CompatibleProducts/Product are the
	            // elements that GetExtension and IsVSTO3AddInProject read back, in this order.
	            contents += "      <ProjectProperties HostName=\"%SAFE_HOSTNAME%\" HostPackage=\"%SAFE_HOSTPACKAGE%\" OfficeVersion=\"%SAFE_OFFICE_VERSION%.0\" VstxVersion=\"3.0\" ApplicationType=\"%SAFE_HOSTNAME%\" Language=\"pas\" TemplatesPath=\"\" DebugInfoExeName=\"%SAFE_DEBUGINFO%\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\" />^";
	            contents += "      <Host Name=\"%SAFE_HOSTNAME%\" GeneratedCodeNamespace=\"%SAFE_NAMESPACE%\" IconIndex=\"0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">^";
	            contents += "        <HostItem Name=\"ThisAddIn\" Code=\"ThisAddIn.pas\" CanonicalName=\"ThisAddIn\" CanActivate=\"false\" IconIndex=\"1\" Blueprint=\"ThisAddIn.Designer.xml\" GeneratedCode=\"ThisAddIn.Designer.pas\" />^";
	            contents += "      </Host>^";
	            contents += "      <ProjectClient xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">^";
	            contents += "        <VSTO_CompatibleProducts ErrorProduct=\"This project requires Microsoft Office %SAFE_APPTYPE% 2007 and the registered primary interop assemblies, but these are not installed.\" ErrorPIA=\"This project references the primary interop assembly for Microsoft Office %SAFE_APPTYPE% 2007, but this primary interop assembly is not installed.\"> ^";
	            contents += "          <Product Code=\"{XXXXXXXX-6000-11D3-8CFE-0150048383C9}\" Feature=\"%SAFE_FEATURE%\" PIAFeature=\"%SAFE_PIAFEATURE%\" />^";
	            contents += "        </VSTO_CompatibleProducts>^";
	            contents += "      </ProjectClient>^";
	            contents += "    </FlavorProperties>^";
	            contents += "  </VisualStudio>^";
                contents += "</ProjectExtensions>^";
	            contents += "</Project>^";
            }
            else
            {
                contents += "<Project DefaultTargets=\"Build\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\" ToolsVersion=\"3.5\">^";
	            contents += "  <PropertyGroup>^";
	            contents += "    <RootNamespace>%PROJECTNAME%</RootNamespace>^";
	            contents += "    <OutputType>library</OutputType>^";
	            contents += "    <AssemblyName>%PROJECTNAME%</AssemblyName>^";
	            contents += "    <TargetFrameworkVersion>v%FRAMEWORK_VERSION%</TargetFrameworkVersion>^";
	            contents += "    <AllowGlobals>False</AllowGlobals>^";
	            contents += "    <AllowLegacyOutParams>False</AllowLegacyOutParams>^";
	            contents += "    <AllowLegacyCreate>False</AllowLegacyCreate>^";
	            contents += "    <Configuration Condition=\"'$(Configuration)' == ''\">Debug</Configuration>^";
	            contents += "    <BootstrapperEnabled>true</BootstrapperEnabled>^";
	            contents += "    <BootstrapperComponentsLocation>HomeSite</BootstrapperComponentsLocation>^";
	            // %SAFE_THUMBPRINT% and %PROJECTNAME%.pfx tie manifest signing to the certificate
	            // NewProject writes for version "12".
	            contents += "    <ManifestCertificateThumbprint>%SAFE_THUMBPRINT%</ManifestCertificateThumbprint>^";
	            contents += "    <ManifestKeyFile>%PROJECTNAME%.pfx</ManifestKeyFile>^";
	            contents += "    <SignManifests>true</SignManifests>^";
	            contents += "  </PropertyGroup>^";
	            contents += "  <ItemGroup>^";
	            contents += "    <BootstrapperPackage Include=\"Microsoft.Net.Framework.3.5\">^";
	            contents += "      <Visible>False</Visible>^";
	            contents += "      <ProductName>.NET Framework 3.5</ProductName>^";
	            contents += "      <Install>true</Install>^";
	            contents += "    </BootstrapperPackage>^";
	            contents += "    <BootstrapperPackage Include=\"Microsoft.VSTORuntime.3.0\">^";
	            contents += "      <Visible>false</Visible>^";
	            contents += "      <ProductName>Microsoft Visual Studio Tools for Office Runtime 3.0</ProductName>^";
	            contents += "      <Install>true</Install>^";
	            contents += "    </BootstrapperPackage>^";
	            contents += "    <BootstrapperPackage Include=\"Microsoft.Windows.Installer.3.1\">^";
	            contents += "      <Visible>False</Visible>^";
	            contents += "      <ProductName>Windows Installer 3.1</ProductName>^";
	            contents += "      <Install>true</Install>^";
	            contents += "    </BootstrapperPackage>^";
	            contents += "  </ItemGroup>^";
	            contents += "  <PropertyGroup>^";
	            contents += "    <OfficeApplication>%SAFE_APPTYPE%</OfficeApplication>^";
	            contents += "  </PropertyGroup>^";
	            contents += "  <PropertyGroup Condition=\" '$(Configuration)' == 'Debug' \">^";
	            contents += "    <DefineConstants>DEBUG;TRACE;</DefineConstants>^";
	            contents += "    <OutputPath>.\\bin\\Debug</OutputPath>^";
	            contents += "    <GeneratePDB>True</GeneratePDB>^";
	            contents += "    <GenerateMDB>True</GenerateMDB>^";
	            contents += "  </PropertyGroup>^";
	            contents += "  <PropertyGroup Condition=\" '$(Configuration)' == 'Release' \">^";
	            contents += "    <OutputPath>.\\bin\\Release</OutputPath>^";
	            contents += "    <EnableAsserts>False</EnableAsserts>^";
	            contents += "  </PropertyGroup>^";
	            contents += "  <Import Project=\"$(MSBuildExtensionsPath)\\RemObjects Software\\Oxygene\\RemObjects.Oxygene.targets\" />^";
	            contents += "  <ItemGroup>^";
	            contents += "    <Reference Include=\"mscorlib\">^";
	            contents += "      <HintPath>$(Framework)\\mscorlib.dll</HintPath>^";
	            contents += "    </Reference>^";
	            contents += "    <Reference Include=\"System\">^";
	            contents += "      <HintPath>$(Framework)\\System.dll</HintPath>^";
	            contents += "    </Reference>^";
	            contents += "    <Reference Include=\"System.Data\">^";
	            contents += "      <HintPath>$(Framework)\\System.Data.dll</HintPath>^";
	            contents += "    </Reference>^";
	            contents += "    <Reference Include=\"System.Xml\">^";
                contents += "      <HintPath>$(Framework)\\System.Xml.dll</HintPath>^";
	            contents += "    </Reference>^";
	            contents += "  </ItemGroup>^";
	            contents += "  <ItemGroup>^";
	            contents += "    <Compile Include=\"Properties\\AssemblyInfo.pas\" />^";
	            contents += "    <EmbeddedResource Include=\"Properties\\Resources.resx\">^";
	            contents += "      <Generator>ResXFileCodeGenerator</Generator>^";
	            contents += "    </EmbeddedResource>^";
	            contents += "    <Compile Include=\"Properties\\Resources.Designer.pas\" />^";
	            contents += "    <None Include=\"Properties\\Settings.settings\">^";
	            contents += "      <Generator>SettingsSingleFileGenerator</Generator>^";
	            contents += "    </None>^";
	            contents += "    <Compile Include=\"Properties\\Settings.Designer.pas\" />^";
	            contents += "    <Compile Include=\"ThisAddIn.pas\" >^";
	            contents += "      <SubType>Code</SubType>^";
	            contents += "    </Compile>^";
	            contents += "    <None Include=\"ThisAddIn.Designer.xml\">^";
	            contents += "      <DependentUpon>ThisAddIn.pas</DependentUpon>^";
	            contents += "    </None>^";
	            contents += "    <Compile Include=\"ThisAddIn.Designer.pas\">^";
	            contents += "      <DependentUpon>ThisAddIn.Designer.xml</DependentUpon>^";
	            contents += "    </Compile>^";
	            contents += "    <None Include=\"%PROJECTNAME%.pfx\" />^";
	            contents += "    <None Include=\"%PROJECTNAME%.snk\" />^";
	            contents += "    <Compile Include=\"OBDELIXModule.pas\">^";
	            contents += "      <Subtype>Component</Subtype>^";
	            contents += "      <DesignableClassName>%SAFE_NAMESPACE%.OBDELIXModule</DesignableClassName>^";
	            contents += "    </Compile>^";
                // Kept in step with NewProject's ribbon condition, so the project lists exactly
                // the ribbon files that were written.
                if (ribbonSupport)
                {
                    contents += "    <Compile Include=\"MyRibbon.pas\">^";
                    contents += "      <Subtype>Component</Subtype>^";
                    contents += "      <DesignableClassName>%SAFE_NAMESPACE%.MyRibbon</DesignableClassName>^";
                    contents += "    </Compile>^";
                    contents += "    <Compile Include=\"MyRibbon.Designer.pas\">^";
                    contents += "      <Subtype>Component</Subtype>^";
                    contents += "      <DesignableClassName>%SAFE_NAMESPACE%.MyRibbon</DesignableClassName>^";
                    contents += "    </Compile>^";
                }
                contents += "  </ItemGroup>^";
                contents += "<Import Project=\"$(MSBuildExtensionsPath)\\Microsoft\\VisualStudio\\v9.0\\OfficeTools\\Microsoft.VisualStudio.Tools.Office.Office2007.targets\" />^";
                contents += "<ProjectExtensions>^";
	            contents += "  <VisualStudio>^";
	            contents += "    <FlavorProperties GUID=\"{BAA0C2D2-18E2-41B9-852F-F413020CAA33}\">^";
	            // Unlike the "11" layout, this ProjectProperties carries AddItemTemplatesGuid,
	            // filled from the per-host itemTemplatesGUID or left empty.
	            contents += "      <ProjectProperties HostName=\"%SAFE_HOSTNAME%\" HostPackage=\"%SAFE_HOSTPACKAGE%\" OfficeVersion=\"%SAFE_OFFICE_VERSION%.0\" VstxVersion=\"3.0\" ApplicationType=\"%SAFE_HOSTNAME%\" Language=\"pas\" TemplatesPath=\"\" DebugInfoExeName=\"%SAFE_DEBUGINFO%\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\" AddItemTemplatesGuid=\"%SAFE_ITEMTEMPLATES%\" />^";
	            contents += "      <Host Name=\"%SAFE_HOSTNAME%\" GeneratedCodeNamespace=\"%SAFE_NAMESPACE%\" IconIndex=\"0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">^";
	            contents += "        <HostItem Name=\"ThisAddIn\" Code=\"ThisAddIn.pas\" CanonicalName=\"ThisAddIn\" CanActivate=\"false\" IconIndex=\"1\" Blueprint=\"ThisAddIn.Designer.xml\" GeneratedCode=\"ThisAddIn.Designer.pas\" />^";
	            contents += "      </Host>^";
	            contents += "      <ProjectClient xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">^";
	            contents += "        <VSTO_CompatibleProducts ErrorProduct=\"This project requires Microsoft Office %SAFE_APPTYPE% 2007 and the registered primary interop assemblies, but these are not installed.\" ErrorPIA=\"This project references the primary interop assembly for Microsoft Office %SAFE_APPTYPE% 2007, but this primary interop assembly is not installed.\"> ^";
	            // %SAFE_OFFICE_VERSION% is also placed inside the product code pattern, so this
	            // attribute changes with the Office version.
	            contents += "          <Product Code=\"{XX%SAFE_OFFICE_VERSION%XXXX-XXXX-XXXX-X000-X000000FF1CE}\" Feature=\"%SAFE_FEATURE%\" PIAFeature=\"%SAFE_PIAFEATURE%\" />^";
	            contents += "        </VSTO_CompatibleProducts>^";
	            contents += "      </ProjectClient>^";
	            contents += "    </FlavorProperties>^";
	            contents += "  </VisualStudio>^";
                contents += "</ProjectExtensions>^";
	            contents += "</Project>^";
            }
            return contents;
        }
        /// <summary>
        /// Runs sn.exe in a hidden window with -k, which writes a new key pair to
        /// &lt;project&gt;.snk in the project folder, and waits for it to exit. The path is quoted
        /// so folders with spaces still work. A start failure, such as a missing sn.exe, is
        /// reported through NativeMethods.DoError and not rethrown, so the caller checks for the
        /// file itself.
        /// </summary>
        private void CreateSNKFile(string snPath, string projectLocation, string projectName)
        {
            System.Diagnostics.Process process = null;
            try
            {
                process = new System.Diagnostics.Process();
                process.StartInfo.FileName = snPath;
                process.StartInfo.Arguments = "-k \"" + Path.Combine(projectLocation, projectName + ".snk") + "\"";
                // With UseShellExecute true, the window style is honoured and output cannot be
                // redirected, which is why RedirectStandardOutput must stay false.
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.RedirectStandardOutput = false;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();
                process.WaitForExit();
            }
            catch (Exception exc)
            {
                NativeMethods.DoError(this, exc);
            }
            finally
            {
                if (process != null)
                {
                    process.Close();
                    process.Dispose();
                }
            }
            return;
        }
        /// <summary>
        /// Writes each string as one line through a StreamWriter's default UTF-8 encoding and
        /// replaces any existing file. The folder must already exist. On failure both writers are
        /// closed and the error is reported through NativeMethods.DoError, not rethrown, so callers
        /// go on to the next file. A template ending in '^' leaves a trailing empty line.
        /// </summary>
        private void WriteStrings(string fileName, string[] strings)
        {
            FileStream fileWriter = null;
            StreamWriter strWriter = null;
            try
            {
                fileWriter = new FileStream(fileName, FileMode.Create, FileAccess.Write);
                strWriter = new StreamWriter(fileWriter);
                for (int i = 0; i < strings.Length; i++)
                {
                    strWriter.WriteLine(strings[i]);
                }
                strWriter.Close();
                fileWriter.Close();
            }
            catch (Exception exc)
            {
                if (strWriter != null)
                    strWriter.Close();
                if (fileWriter != null)
                    fileWriter.Close();
                NativeMethods.DoError(this, exc);
            }
        }
        /// <summary>
        /// Creates a self-signed code-signing certificate with a newly generated key in the
        /// container named by parameters, exports it as PKCS#12 bytes, then deletes the container.
        /// Any CryptoAPI failure throws CryptographicException with the last Win32 error, and
        /// NewProject catches it and goes on without a certificate. The ProviderName in parameters
        /// is overwritten with the default provider's name.
        /// </summary>
        private unsafe byte[] CreateCertificate(CspParameters parameters)
        {
            SafeCertContextHandle certContext = SafeCertContextHandle.InvalidHandle;
            SafeCryptProvHandle prov = SafeCryptProvHandle.InvalidHandle;
            uint flags = 0;
            // NewProject leaves Flags at its default, so flags stays 0 here and the per-user key
            // store is used.
            if ((parameters.Flags & CspProviderFlags.UseMachineKeyStore) != 0)
            {
                flags |= CAPIBase.CRYPT_MACHINE_KEYSET;
            }


            // ignore the provider name passed in and use the default
            uint pcbProvName = 0;
            // The first call passes no buffer, only to learn the name length in pcbProvName; the
            // second fills a StringBuilder whose capacity is one larger.
            bool retVal = CAPISafe.CryptGetDefaultProvider(1, IntPtr.Zero, 1, null, ref pcbProvName);
            if (retVal)
            {
                // Declare a StringBuilder instance. 
                StringBuilder builder = new StringBuilder();

                builder.Capacity = (int)pcbProvName + 1;
                retVal = CAPISafe.CryptGetDefaultProvider(1, IntPtr.Zero, 1, builder, ref pcbProvName);
                // This provider name is reused for the key provider info and for deleting the
                // container, so all the CryptoAPI steps name the same provider.
                parameters.ProviderName = builder.ToString();
            }
            // Opens the existing container. If that fails, or if the default-provider lookup
            // failed, the next step tries to create the container instead.
            if (retVal)
            {
                retVal = CAPI.CryptAcquireContext(ref prov,
                                                  parameters.KeyContainerName, parameters.ProviderName, (uint)parameters.ProviderType, flags);
            }
            if (!retVal)
            {
                // see if we just need to create the key container, and not try to use a keypair which doesn't exist
                retVal = CAPI.CryptAcquireContext(ref prov,
                                                  parameters.KeyContainerName, parameters.ProviderName, (uint)parameters.ProviderType, flags | CAPIBase.CRYPT_NEWKEYSET);
            }
            if (!retVal)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            // now that we have a handle to the key container, make sure we have a keypair defined so that
            // we can sign the certificate with it

            SafeCryptProvHandle hKey = SafeCryptProvHandle.InvalidHandle;
            // Generates an exportable key pair of the kind KeyNumber names inside the container.
            // The handle is destroyed at once, because only the key stored in the container is
            // needed from here on.
            if (!CAPISafe.CryptGenKey(prov, (uint)parameters.KeyNumber, CAPIBase.CRYPT_EXPORTABLE, ref hKey))
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            CAPISafe.CryptDestroyKey(hKey);

            // this step creates the structures needed to create the certificate, the cert properties, for example:
            // name, provider, algorithm, extensions

            // create the Provider info structure
            CAPIBase.CRYPT_KEY_PROV_INFO kpi = new CAPIBase.CRYPT_KEY_PROV_INFO();
            // The provider info tells CertCreateSelfSignCertificate which container and key the
            // certificate belongs to, which is how the PKCS#12 export later finds the key.
            kpi.pwszProvName = parameters.ProviderName;
            kpi.pwszContainerName = parameters.KeyContainerName;
            kpi.dwProvType = (uint)parameters.ProviderType;
            kpi.dwKeySpec = (uint)parameters.KeyNumber;
            // Uses the same key-store flag that opened the container, so the certificate points at
            // the same store.
            if ((parameters.Flags & CspProviderFlags.UseMachineKeyStore) == CspProviderFlags.UseMachineKeyStore)
            {
                kpi.dwFlags = CAPIBase.CRYPT_MACHINE_KEYSET;
            }
            else
            {
                kpi.dwFlags = 0;
            }
            // LPTR memory is zero-initialised. StructureToPtr with false writes the marshalled
            // struct without freeing earlier contents, and allocates its string fields, which
            // DestroyStructure releases later.
            SafeLocalAllocHandle hglobalKPI = CAPI.LocalAlloc(CAPIBase.LPTR, (uint)Marshal.SizeOf(typeof(CAPIBase.CRYPT_KEY_PROV_INFO)));
            Marshal.StructureToPtr(kpi, hglobalKPI.DangerousGetHandle(), false);

            // create the algorithm structure
            CAPIBase.CRYPT_ALGORITHM_IDENTIFIER algID = new CAPIBase.CRYPT_ALGORITHM_IDENTIFIER();

            // hardcode SHA1 with RSA
            algID.pszObjId = "1.3.14.3.2.29";
            SafeLocalAllocHandle hglobalAlgID = CAPI.LocalAlloc(CAPIBase.LPTR, (uint)Marshal.SizeOf(typeof(CAPIBase.CRYPT_ALGORITHM_IDENTIFIER)));
            Marshal.StructureToPtr(algID, hglobalAlgID.DangerousGetHandle(), false);

            Oid oid = new Oid("1.3.6.1.5.5.7.3.3");  // Code Signing OID
            OidCollection oids = new OidCollection();
            oids.Add(oid);
            // The enhanced key usage holds only the code-signing purpose and is marked not
            // critical.
            X509EnhancedKeyUsageExtension eku = new X509EnhancedKeyUsageExtension(oids, false);
            CAPIBase.CERT_EXTENSION SigningCertExtension = new CAPIBase.CERT_EXTENSION();
            SigningCertExtension.fCritical = eku.Critical;
            SigningCertExtension.pszObjId = CAPIBase.szOID_ENHANCED_KEY_USAGE;
            SigningCertExtension.Value.cbData = (uint)eku.RawData.Length;

            // EKU extension .RawData has the same blob encoding as the pbData content of the extension
            SigningCertExtension.Value.pbData = Marshal.AllocHGlobal(eku.RawData.Length);
            Marshal.Copy(eku.RawData, 0, SigningCertExtension.Value.pbData, eku.RawData.Length);
            // Allocate memory for the extensions array
            CAPIBase.CERT_EXTENSIONS extensions = new CAPIBase.CERT_EXTENSIONS();
            // A one-element extension array: ext holds the single CERT_EXTENSION, and
            // hglobalExtensions holds the CERT_EXTENSIONS header that points at it.
            extensions.cExtensions = 1;
            IntPtr ext = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CAPIBase.CERT_EXTENSION)));
            Marshal.StructureToPtr(SigningCertExtension, ext, false);

            extensions.rgExtension = ext;
            IntPtr hglobalExtensions = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CAPIBase.CERT_EXTENSIONS)));
            Marshal.StructureToPtr(extensions, hglobalExtensions, false);

            // set the end date of the certificate
            CAPIBase.SYSTEMTIME endTime = new CAPIBase.SYSTEMTIME();
            endTime.wYear = 2039;
            endTime.wMonth = 1;
            endTime.wDay = 2;  // one day after 1/1/2039
            // The end time is copied into unmanaged memory because the API takes a pointer to it.
            IntPtr stime = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CAPIBase.SYSTEMTIME)));
            Marshal.StructureToPtr(endTime, stime, false);

            // name the cert by creating an X500DistinguishedName (RFC3280) that has the key container name as the Common Name
            X500DistinguishedName name = new X500DistinguishedName("cn=" + parameters.KeyContainerName);
            // create the actual certificate context (self-signed)
            fixed (byte* pbEncoded = name.RawData)
            {
                // The subject blob points into name.RawData, which the fixed statement pins only
                // for this block, so the certificate must be created inside it.
                CAPIBase.CRYPTOAPI_BLOB subject = new CAPIBase.CRYPTOAPI_BLOB();
                subject.cbData = (uint)name.RawData.Length;
                subject.pbData = new IntPtr(pbEncoded);

                // The IntPtr.Zero argument is the start time, which leaves the start to the API's
                // default; stime is the end time and hglobalExtensions the extension list.
                certContext = CAPIUnsafe.CertCreateSelfSignCertificate(prov, new IntPtr(&subject),
                    0, hglobalKPI.DangerousGetHandle(), hglobalAlgID.DangerousGetHandle(), IntPtr.Zero, stime, hglobalExtensions);
            }
            // free the memory allocated for the previous structures
            Marshal.FreeHGlobal(stime);
            // Each AllocHGlobal block is freed once the API has returned, whether or not it
            // succeeded; the result is checked only after all the frees.
            Marshal.FreeHGlobal(hglobalExtensions);
            Marshal.FreeHGlobal(ext);
            Marshal.FreeHGlobal(SigningCertExtension.Value.pbData);

            // DestroyStructure frees the strings marshalled into each struct before disposing the
            // handle releases the block itself.
            Marshal.DestroyStructure(hglobalKPI.DangerousGetHandle(), typeof(CAPIBase.CRYPT_KEY_PROV_INFO));
            hglobalKPI.Dispose();

            Marshal.DestroyStructure(hglobalAlgID.DangerousGetHandle(), typeof(CAPIBase.CRYPT_ALGORITHM_IDENTIFIER));
            hglobalAlgID.Dispose();

            // A null or invalid context means the self-signed certificate was not created.
            if (certContext == null || certContext.IsInvalid)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            X509Certificate2 certWrapper = new X509Certificate2(certContext.DangerousGetHandle());

            // the X509Certificate2 constructor calls CertDuplicateCertificateContext, which bumps the reference count, so the original needs 
            // to be freed here
            byte[] pfxchars = new X509Certificate2Collection(
                certWrapper
                ).Export(X509ContentType.Pkcs12);
            certContext.Dispose();

            // delete the key container that was used to create the certificate
            retVal = CAPI.CryptAcquireContext(ref prov,
                                              parameters.KeyContainerName, parameters.ProviderName, (uint)parameters.ProviderType, flags | CAPIBase.CRYPT_DELETEKEYSET);
            // The container is deleted only after the export, which needs the key. A failure here
            // throws even though pfxchars has already been built, so NewProject then writes no
            // .pfx.
            if (!retVal)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }


            // The bytes are PKCS#12 with no password. NewProject writes them to <project>.pfx and
            // later loads that file to read the thumbprint.
            return pfxchars;
        }
    }
}
