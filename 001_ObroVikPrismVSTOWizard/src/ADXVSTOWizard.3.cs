/*
 * Creates a new Office add-in project from a Visual Studio wizard. NewProject shows a dialog for
 * language, Office version, host application and setup options. It then loads a COM
 * TemplateGenerator by ProgID, fills its template text with placeholder values and writes the
 * project files to disk. It adds the generated project to the solution, adds references through
 * late binding and, when asked, builds a setup project whose text refers to the new project's
 * GUID. It shares the DTE `application`, the `officeVersion` and `runtimeVersion` fields and the
 * `wizard_UI` flag with the rest of the class. The order matters: the solution is created before
 * the project is added, the project file exists before the setup step reads its GUID, and the COM
 * generator is released in a finally block.
 */
using EnvDTE;
using SD_DTE = EnvDTE.DTE;
using SD_Window = EnvDTE.Window;
using SD_Project = EnvDTE.Project;
using SD_ProjectItem = EnvDTE.ProjectItem;
using SD_ProjectItems = EnvDTE.ProjectItems;
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Resources;
using dpplg80;
using TargetApplications = ObroVik.OBDELIXOfficeHostApp;

namespace ObroVik.Prism.VSTO.Wizard 
{
	public partial class ADXVSTOWizard : IDTWizard, IWin32Window
	{
		#region NewProject(...)
        /// <summary>
        /// Returns wizardResultSuccess whenever the dialog closes with OK, even if a later step
        /// fails, because those steps report through NativeMethods.DoError and carry on. Retry maps
        /// to wizardResultBackOut, Cancel to wizardResultCancel and any other dialog result to
        /// wizardResultFailure. customParams needs at least four entries, since index 3 is cast to
        /// string. Only a missing TemplateGenerator registration is thrown out of this method,
        /// because that check sits outside every try block.
        /// </summary>
        private wizardResult NewProject(OBDELIXNewProjectType prjType, string newProjectName, string newProjectLocation, string vsInstallDiretory, bool exclusiveProject, string newSolutionName, bool runSilent, object[] customParams, string assembliesFolder, string sdkRoot)
        {
            // Defaults until the block that creates the project reads the dialog's radio buttons.
            // The final value picks the setup template and how the project GUID is read back from
            // the project file.
            OBDELIXProjectLang projectType = OBDELIXProjectLang.CSharp;
            bool isUser = true;
            bool UAC = true;
            bool is35SignRequired = false;
            bool isVSTOInstalled = true;

            string registryRoot = application.RegistryRoot;
            // The fourth custom parameter may carry a "WIZARD_INSTALL_PATH =" marker. When the
            // helper finds it (any result other than -1), everything up to the end of the marker
            // is cut off: its start index plus its 21 characters. The rest is trimmed, so
            // "WIZARD_INSTALL_PATH = value" becomes "value". Without a marker, the whole parameter
            // is used as it stands. The result later feeds the %SAFE_BIN_DIR% and
            // %SAFE_BIN_REDIST% setup placeholders.
            string wizInstallPath = (string)customParams[3];
            if (!(NativeMethods.IndexOfOBDELIXString(wizInstallPath, "WIZARD_INSTALL_PATH =") == -1))
                wizInstallPath = wizInstallPath.Remove(0, NativeMethods.IndexOfOBDELIXString(wizInstallPath, "WIZARD_INSTALL_PATH =") + 21).Trim();

            // Keeps only the last three characters of the DTE registry root, so a root ending in
            // "\8.0" becomes "8.0". This short form is handed to the dialog, the deployment and
            // Chrome checks, and the "8.0" comparison below.
            registryRoot = registryRoot.Remove(0, registryRoot.Length - 3);
            // Records whether sn.exe sits under the SDK's Bin folder. The same path is later
            // passed to CreateSNKFile when the key file is created.
            is35SignRequired = File.Exists(Path.Combine(sdkRoot, @"Bin\sn.exe"));

            // The dialog is built with the three-character version string so it can adjust itself
            // to that Visual Studio version. Its controls are read after it closes.
            OBDELIXWizUI wizUI = new OBDELIXWizUI(registryRoot);
            wizUI.ProjectType = prjType;
            DialogResult dr = DialogResult.Cancel;
            // Only the Addin project type gets its own caption and note. Any other type keeps the
            // dialog's default text.
            switch(prjType)
            {
                case OBDELIXNewProjectType.Addin:
                    wizUI.Text = "VSTO Add-in for Delphi Prism Wizard: New Add-in Project";
                    wizUI.LbNote.Text = "This will create a Microsoft Office Add-in Project.";
                    break;
            }

            // The setup option is enabled only when IsDeploymentAvailable reports true for this
            // version, and it starts checked exactly when it is enabled. A later "setup project"
            // step runs only if the box is still checked.
            wizUI.ChkSetup.Enabled = IsDeploymentAvailable(registryRoot);
            wizUI.ChkSetup.Checked = wizUI.ChkSetup.Enabled;
            // When wizard_UI is false the dialog is never shown. dr keeps its Cancel default, so
            // the method disposes the dialog and returns wizardResultCancel. The control values
            // read below are still read first.
            if (wizard_UI)
            {
                // C# and VB are switched off, so only the Chrome option can end up enabled,
                // depending on IsChromeInstalled. If it is not enabled, Next is disabled and the
                // dialog cannot move forward.
                wizUI.CSharp.Enabled = false;
                wizUI.VB.Enabled = false;
                wizUI.Chrome.Enabled = IsChromeInstalled(registryRoot);
                if (wizUI.CSharp.Enabled)
                    wizUI.CSharp.Checked  = true;
                else if (wizUI.VB.Enabled)
                    wizUI.VB.Checked  = true;
                else if (wizUI.Chrome.Enabled)
                    wizUI.Chrome.Checked  = true;
                else
                    wizUI.btnNext.Enabled = false;

                // The host-application panel is hidden only for the "8.0" registry root.
                if (NativeMethods.CompareOBDELIXStrings(registryRoot, "8.0"))
                    wizUI.ProjectApp.Visible = false;

                // Shown modally, with this wizard as owner through its IWin32Window
                // implementation.
                dr = wizUI.ShowDialog(this);
            }

            // Despite its name, this flag holds the state of the setup checkbox. It decides
            // whether the setup-project region below runs.
            isVSTOInstalled = wizUI.ChkSetup.Checked;
            isUser = wizUI.ChkUser.Checked;
            UAC = wizUI.ChkUAC.Checked;
            // Turns the selected year into the Office major version used in registry paths, PIA
            // folders and template choices. "2003" gives "11", "2007" gives "12", and any other
            // entry falls to "13". SelectedItem must not be null here, or ToString throws before
            // the dialog result is even looked at.
            officeVersion = wizUI.cmbVersion.SelectedItem.ToString();
            switch (officeVersion)
            {
                case "2003":
                    officeVersion = "11";
                    break;
                case "2007":
                    officeVersion = "12";
                    break;
                default:
                    officeVersion = "13";
                    break;
            }

            // The chosen host drives every per-host string below and decides which templates,
            // task-pane code, ribbon files and references are generated.
            TargetApplications targetApplication = wizUI.SupportedApps;

            switch (dr)
            {
                case DialogResult.OK:
                    string createdItemName = "";
                    object vsdDeployable = null;

                    wizUI.Dispose();

                    // The generator is found late-bound by ProgID, and the false argument asks for
                    // null rather than an exception when it is not registered. The null case is
                    // then thrown explicitly. The throw sits outside the try below, so it leaves
                    // NewProject instead of going to DoError.
                    Type templateGeneratorType = NativeMethods.GetTypeFromProgID("ADXVSTOUtils_DelphiPrism.TemplateGenerator", false);
                    if (templateGeneratorType == null)
                        throw new Exception("The TemplateGenerator class is not registered.");

                    // These strings start empty and are filled by the host switch below. Any one a
                    // host's case does not set is substituted as an empty string into the project
                    // template.
                    string strOBDELIXPrismAppType = string.Empty;
                    string strHostName = string.Empty;
                    string strHostPackage = string.Empty;
                    string strItemTemplates = string.Empty;
                    string strDebugInfo = string.Empty;
                    string strHostAssemblyName = string.Empty;
                    string strHostTypeName = string.Empty;
                    string strPIAFiles = string.Empty;
                    string strPIAName = string.Empty;
                    string strExcelPinnedNamespace = string.Empty;
                    string strExcelPinnedNamespaceImpl = string.Empty;

                    // Office 11 gets one host package GUID and every later version gets the other.
                    // The value replaces %SAFE_HOSTPACKAGE% in the project template.
                    if (officeVersion.Equals("11"))
                        strHostPackage = "{D53BAEDE-5B63-42BE-8267-3DED11EDC582}";
                    else
                        strHostPackage = "{D2B20FF5-A6E5-47E1-90E8-463C6860CB05}";

                    // A non-empty runtimeVersion is forced to "3.5" for any Office version except
                    // 11. An empty one stays empty. In that case %FRAMEWORK_VERSION% is left
                    // unreplaced, and the System.Core and System.Xml.Linq references are skipped
                    // unless the helper compare matches.
                    if (runtimeVersion != string.Empty)
                    {
                        if (!officeVersion.Equals("11"))
                        {
                            runtimeVersion = "3.5";
                        }
                    }

                    // Maps the host to its type names, debug launch string and PIA names. For
                    // Excel with officeVersion "12", strDebugInfo becomes
                    // "#Software\Microsoft\Office\12.0\Excel\InstallRoot\Path#excel.exe".
                    // InfoPath, Project and Visio set no item-template GUID, so
                    // %SAFE_ITEMTEMPLATES% is replaced by an empty string for them.
                    // strHostTypeName also becomes the file name of the host PIA referenced later.
                    switch (targetApplication)
                    {
                        case TargetApplications.ohaExcel:
                            strOBDELIXPrismAppType = "Excel";
                            strHostName = "Excel";
                            strHostTypeName = "Microsoft.Office.Interop.Excel";
                            strHostAssemblyName = "Microsoft.Office.Interop.Excel.Application";
                            strItemTemplates = "{147FB6A7-F239-4523-AE65-B6A4E49B361F}";
                            strDebugInfo = @"#Software\Microsoft\Office\" + officeVersion + @".0\Excel\InstallRoot\Path#excel.exe";
                            strPIAFiles = "EXCELFiles";
                            strPIAName = "EXCEL_PIA";
                            strExcelPinnedNamespace = "Excel = Microsoft.Office.Interop.Excel";
                            strExcelPinnedNamespaceImpl = "this.Application = (Excel.Application)Microsoft.Office.Tools.Excel.ExcelLocale1033Proxy.Wrap(typeof(Excel.Application), this.Application);";
                            break;
                        case TargetApplications.ohaInfoPath:
                            strOBDELIXPrismAppType = "InfoPath";
                            strHostName = "InfoPath";
                            strHostTypeName = "Microsoft.Office.Interop.InfoPath";
                            strHostAssemblyName = "Microsoft.Office.Interop.InfoPath.Application";
                            strDebugInfo = @"#Software\Microsoft\Office\" + officeVersion + @".0\InfoPath\InstallRoot\Path#infopath.exe";
                            strPIAFiles = "XDOCSFiles";
                            strPIAName = "XDocs_PIA";
                            strExcelPinnedNamespace = "InfoPath = Microsoft.Office.Interop.InfoPath";
                            break;
                        case TargetApplications.ohaOutlook:
                            strOBDELIXPrismAppType = "Outlook";
                            strHostName = "Outlook";
                            strHostTypeName = "Microsoft.Office.Interop.Outlook";
                            strHostAssemblyName = "Microsoft.Office.Interop.Outlook.Application";
                            strItemTemplates = "{6E5EA054-14B1-4B94-B572-EC515AE24E91}";
                            strDebugInfo = @"#Software\Microsoft\Office\" + officeVersion + @".0\Outlook\InstallRoot\Path#outlook.exe";
                            strPIAFiles = "OUTLOOKFiles";
                            strPIAName = "Outlook_PIA";
                            strExcelPinnedNamespace = "Outlook = Microsoft.Office.Interop.Outlook";
                            break;
                        case TargetApplications.ohaPowerPoint:
                            strOBDELIXPrismAppType = "PowerPoint";
                            strHostName = "PowerPoint";
                            strHostTypeName = "Microsoft.Office.Interop.PowerPoint";
                            strHostAssemblyName = "Microsoft.Office.Interop.PowerPoint.Application";
                            strItemTemplates = "{147FB6A7-F239-4523-AE65-B6A4E49B361F}";
                            strDebugInfo = @"#Software\Microsoft\Office\" + officeVersion + @".0\PowerPoint\InstallRoot\Path#powerpnt.exe";
                            strPIAFiles = "PPTFiles";
                            strPIAName = "PowerPoint_PIA";
                            strExcelPinnedNamespace = "PowerPoint = Microsoft.Office.Interop.PowerPoint";
                            break;
                        case TargetApplications.ohaProject:
                            strOBDELIXPrismAppType = "Project";
                            strHostName = "MSProject";
                            strHostTypeName = "Microsoft.Office.Interop.MSProject";
                            strHostAssemblyName = "Microsoft.Office.Interop.MSProject.Application";
                            strDebugInfo = @"#Software\Microsoft\Office\" + officeVersion + @".0\Project\InstallRoot\Path#winproj.exe";
                            strPIAFiles = "PROJECTFiles";
                            strPIAName = "PROJECT_PIA";
                            strExcelPinnedNamespace = "MSProject = Microsoft.Office.Interop.MSProject";
                            break;
                        case TargetApplications.ohaVisio:
                            strOBDELIXPrismAppType = "Visio";
                            strHostName = "Visio";
                            strHostTypeName = "Microsoft.Office.Interop.Visio";
                            strHostAssemblyName = "Microsoft.Office.Interop.Visio.Application";
                            strDebugInfo = @"#Software\Microsoft\Office\" + officeVersion + @".0\Visio\InstallRoot\Path#visio.exe";
                            strPIAFiles = "VISIOFiles";
                            strPIAName = "Visio_PIA";
                            strExcelPinnedNamespace = "Visio = Microsoft.Office.Interop.Visio";
                            break;
                        case TargetApplications.ohaWord:
                            strOBDELIXPrismAppType = "Word";
                            strHostName = "Word";
                            strHostTypeName = "Microsoft.Office.Interop.Word";
                            strHostAssemblyName = "Microsoft.Office.Interop.Word.Application";
                            strItemTemplates = "{147FB6A7-F239-4523-AE65-B6A4E49B361F}";
                            strDebugInfo = @"#Software\Microsoft\Office\" + officeVersion + @".0\Word\InstallRoot\Path#WINWORD.EXE";
                            strPIAFiles = "WORDFiles";
                            strPIAName = "WORD_PIA";
                            strExcelPinnedNamespace = "Word = Microsoft.Office.Interop.Word";
                            break;
                    }

                    try
                    {
                        // Created inside the try so that the finally block releases the COM
                        // instance even when a later step throws.
                        vsdDeployable = Activator.CreateInstance(templateGeneratorType);
                        string strRootFolder = "";
                        string strSolutionFile = string.Empty;
                        SD_Project projectObj = null;
                        SD_Window editorWin = null;
                        Solution solutionObj = application.Solution;
                        // Drops any extension from the requested name, so "MyAddin.oxygene" gives
                        // "MyAddin". This base name is used for the namespace placeholders, the
                        // key and certificate files, the project file and the setup folder.
                        string projectFileName = Path.GetFileNameWithoutExtension(newProjectName);

                        if (!Directory.Exists(newProjectLocation) )
                            Directory.CreateDirectory(newProjectLocation);

                        // With no solution name given, the open solution's name is reused, or the
                        // project name if no solution is open. An exclusive project then gets a
                        // new .sln placed directly in the project folder.
                        if (newSolutionName == string.Empty)
                        {
                            if (solutionObj.FullName != string.Empty)
                                newSolutionName = Path.GetFileNameWithoutExtension(solutionObj.FullName);
                            else
                                newSolutionName = newProjectName;

                            if (exclusiveProject)
                            {
                                strSolutionFile = Path.Combine(newProjectLocation, newSolutionName + ".sln");
                                solutionObj.Create(newProjectLocation, newSolutionName);
                            }
                        }
                        else
                        {
                            // With a solution name given, the solution file goes one folder above
                            // the project. For example, a project location of "...\Sol\Proj" with
                            // solution name "Sol" gives "...\Sol\Sol.sln". GetFullPath resolves
                            // the "..\" part.
                            strRootFolder = newProjectName + @"\";
                            if (exclusiveProject)
                            {
                                strSolutionFile = Path.GetFullPath(Path.Combine(newProjectLocation , @"..\" + newSolutionName + ".sln"));
                                solutionObj.Create(Path.GetFullPath(Path.Combine(newProjectLocation , @"..\")), newSolutionName);
                            }
                        }

                        try
                        {
                            // The checked radio button sets projectType. Only the Chrome branch
                            // writes files and creates the project. With another language,
                            // projectObj stays null, and the later steps that use it end up in
                            // their catch blocks.
                            if (wizUI.CSharp.Checked)
                                projectType = OBDELIXProjectLang.CSharp;
                            else if (wizUI.VB.Checked)
                                projectType = OBDELIXProjectLang.VB;
                            else if (wizUI.Chrome.Checked)
                            {
                                projectType = OBDELIXProjectLang.Chrome;

                                string[] templateStrings = null;
                                string templateStr = string.Empty;
                                if (Directory.Exists(newProjectLocation))
                                {
                                    // These folders must exist before any template file is written
                                    // into Properties or the build output paths.
                                    Directory.CreateDirectory(Path.Combine(newProjectLocation, @"bin\Debug"));
                                    Directory.CreateDirectory(Path.Combine(newProjectLocation, @"obj\Debug"));
                                    Directory.CreateDirectory(Path.Combine(newProjectLocation, @"Properties"));

                                    string strKeyFile = string.Empty;
                                    // CreateSNKFile is asked to make "<name>.snk" in the project
                                    // folder. %SAFE_SNK_FILE% receives that file name only if the
                                    // file actually exists afterwards, and an empty string
                                    // otherwise.
                                    CreateSNKFile(Path.Combine(sdkRoot, @"Bin\sn.exe"), newProjectLocation, projectFileName);
                                    if (File.Exists(Path.Combine(newProjectLocation, projectFileName + ".snk")))
                                        strKeyFile = projectFileName + ".snk";

                                    // Each generated file follows the same pattern. GetTemplate is
                                    // called late-bound on the COM generator with a template
                                    // index, and the result is converted to a string. The
                                    // placeholders are replaced and the text is split on '^' into
                                    // the pieces WriteStrings receives for the target path.
                                    templateStr = Convert.ToString(templateGeneratorType.InvokeMember("GetTemplate", 
                                        BindingFlags.InvokeMethod, null, vsdDeployable, new object[] {13}));
                                    templateStr = templateStr.Replace("%SAFE_NAMESPACE%", projectFileName);
                                    templateStr = templateStr.Replace("%SAFE_SNK_FILE%", strKeyFile);
                                    // A fresh GUID in hyphenated "D" form is created on every run,
                                    // so no two generated projects share one.
                                    templateStr = templateStr.Replace("%SAFE_GUID%", Guid.NewGuid().ToString("D"));
                                    // Only Excel with Office "12" gets the Excel tools assembly
                                    // entry and the ExcelLocale1033 attribute. Every other
                                    // combination removes both placeholders.
                                    if (targetApplication == TargetApplications.ohaExcel && officeVersion.Equals("12"))
                                    {
                                        templateStr = templateStr.Replace("%SAFE_EXCEL_TOOLS%", "Microsoft.Office.Tools.Excel,");
                                        templateStr = templateStr.Replace("%SAFE_EXCEL_LOCAL%", "[assembly: ExcelLocale1033(true)]");
                                    }
                                    else
                                    {
                                        templateStr = templateStr.Replace("%SAFE_EXCEL_TOOLS%", string.Empty);
                                        templateStr = templateStr.Replace("%SAFE_EXCEL_LOCAL%", string.Empty);
                                    }
                                    templateStrings = templateStr.Split('^');

                                    if (templateStrings.Length > 0) WriteStrings(Path.Combine(newProjectLocation, @"Properties\AssemblyInfo.pas"), templateStrings);

                                    templateStr = Convert.ToString(templateGeneratorType.InvokeMember("GetTemplate",
                                        BindingFlags.InvokeMethod, null, vsdDeployable, new object[] { 14 }));
                                    templateStr = templateStr.Replace("%SAFE_NAMESPACE%", projectFileName);

                                    templateStrings = templateStr.Split('^');
                                    if (templateStrings.Length > 0) WriteStrings(Path.Combine(newProjectLocation, @"Properties\Resources.Designer.pas"), templateStrings);

                                    // The resx and settings templates fetched here and below get
                                    // no placeholder replacement. They are written exactly as
                                    // returned.
                                    templateStr = Convert.ToString(templateGeneratorType.InvokeMember("GetTemplate",
                                        BindingFlags.InvokeMethod, null, vsdDeployable, new object[] { 15 }));
                                    templateStr = templateStr.Replace("%SAFE_NAMESPACE%", projectFileName);

                                    templateStrings = templateStr.Split('^');
                                    if (templateStrings.Length > 0) WriteStrings(Path.Combine(newProjectLocation, @"Properties\Settings.Designer.pas"), templateStrings);

                                    templateStr = Convert.ToString(templateGeneratorType.InvokeMember("GetTemplate",
                                        BindingFlags.InvokeMethod, null, vsdDeployable, new object[] { 16 }));
                                    templateStrings = templateStr.Split('^');
                                    if (templateStrings.Length > 0) WriteStrings(Path.Combine(newProjectLocation, @"Properties\Resources.resx"), templateStrings);

                                    templateStr = Convert.ToString(templateGeneratorType.InvokeMember("GetTemplate",
                                        BindingFlags.InvokeMethod, null, vsdDeployable, new object[] { 17 }));
                                    templateStrings = templateStr.Split('^');
                                    if (templateStrings.Length > 0) WriteStrings(Path.Combine(newProjectLocation, @"Properties\Settings.settings"), templateStrings);

                                    // The designer template is chosen in this order: Office 11
                                    // first, whatever the host, then Outlook on later versions,
                                    // then every other case.
                                    if (officeVersion.Equals("11"))
                                    {
                                        templateStr = Convert.ToString(templateGeneratorType.InvokeMember("GetTemplate",
                                        BindingFlags.InvokeMethod, null, vsdDeployable, new object[] { 29 }));
                                    }
                                    else
                                        if (targetApplication == TargetApplications.ohaOutlook)
                                        {
                                            templateStr = Convert.ToString(templateGeneratorType.InvokeMember("GetTemplate",
                                            BindingFlags.InvokeMethod, null, vsdDeployable, new object[] { 40 }));
                                        }
                                        else
                                        {
                                            templateStr = Convert.ToString(templateGeneratorType.InvokeMember("GetTemplate",
                                            BindingFlags.InvokeMethod, null, vsdDeployable, new object[] { 18 }));
                                        }
                                    templateStr = templateStr.Replace("%SAFE_NAMESPACE%", projectFileName);
                                    templateStr = templateStr.Replace("%SAFE_HOST_ASSEMBLY%", strHostTypeName);
                                    templateStr = templateStr.Replace("%SAFE_HOST_TYPE%", strHostAssemblyName);
                                    // Project and Visio get the CustomTaskPanes placeholders
                                    // removed. Every other host gets Pascal-style declaration,
                                    // dispose, BeginInit, EndInit and construction lines for a
                                    // CustomTaskPaneCollection.
                                    if (targetApplication == TargetApplications.ohaProject || targetApplication == TargetApplications.ohaVisio)
                                    {
                                        templateStr = templateStr.Replace("%SAFE_CTP_DECL%", string.Empty);
                                        templateStr = templateStr.Replace("%SAFE_CTP_DISPOSE%", string.Empty);
                                        templateStr = templateStr.Replace("%SAFE_CTP_BEGININIT%", string.Empty);
                                        templateStr = templateStr.Replace("%SAFE_CTP_ENDINIT%", string.Empty);
                                        templateStr = templateStr.Replace("%SAFE_CTP_INIT%", string.Empty);
                                    }
                                    else
                                    {
                                        templateStr = templateStr.Replace("%SAFE_CTP_DECL%", @"CustomTaskPanes: Microsoft.Office.Tools.CustomTaskPaneCollection;");
                                        templateStr = templateStr.Replace("%SAFE_CTP_DISPOSE%", @"self.CustomTaskPanes.Dispose();");
                                        templateStr = templateStr.Replace("%SAFE_CTP_BEGININIT%", @"self.CustomTaskPanes.BeginInit();");
                                        templateStr = templateStr.Replace("%SAFE_CTP_ENDINIT%", @"self.CustomTaskPanes.EndInit();");
                                        templateStr = templateStr.Replace("%SAFE_CTP_INIT%", @"self.CustomTaskPanes := new Microsoft.Office.Tools.CustomTaskPaneCollection(self.ItemProvider, self.HostContext, 'CustomTaskPanes', self, 'CustomTaskPanes');");
                                    }

                                    templateStrings = templateStr.Split('^');
                                    if (templateStrings.Length > 0) WriteStrings(Path.Combine(newProjectLocation, @"ThisAddin.Designer.pas"), templateStrings);

                                    // The designer XML comes from GetThisAddInXML for this host
                                    // and version rather than from the COM generator. Only the
                                    // namespace placeholder is filled here.
                                    templateStr = GetThisAddInXML(targetApplication, officeVersion);
                                    templateStr = templateStr.Replace("%SAFE_NAMESPACE%", projectFileName);
                                    templateStrings = templateStr.Split('^');
                                    if (templateStrings.Length > 0) WriteStrings(Path.Combine(newProjectLocation, @"ThisAddin.Designer.xml"), templateStrings);

                                    // Outlook on Office 12 gets its own ThisAddIn template. Every
                                    // other case uses the shared one. Both get the class name
                                    // "OBDELIXModule".
                                    if (officeVersion.Equals("12") && targetApplication == TargetApplications.ohaOutlook)
                                    {
                                        templateStr = Convert.ToString(templateGeneratorType.InvokeMember("GetTemplate",
                                        BindingFlags.InvokeMethod, null, vsdDeployable, new object[] { 41 }));
                                    }
                                    else
                                    {
                                        templateStr = Convert.ToString(templateGeneratorType.InvokeMember("GetTemplate",
                                        BindingFlags.InvokeMethod, null, vsdDeployable, new object[] { 19 }));
                                    }
                                    templateStr = templateStr.Replace("%SAFE_NAMESPACE%", projectFileName);
                                    templateStr = templateStr.Replace("%SAFE_CLASS_NAME%", "OBDELIXModule");
                                    templateStrings = templateStr.Split('^');
                                    if (templateStrings.Length > 0) WriteStrings(Path.Combine(newProjectLocation, @"ThisAddIn.pas"), templateStrings);

                                    // Ribbon files are generated only for Office 12 and only for
                                    // hosts other than InfoPath, Visio and Project. Office 11 and
                                    // "13" projects therefore get no MyRibbon files.
                                    if (officeVersion.Equals("12"))
                                    {
                                        if (!((targetApplication == TargetApplications.ohaInfoPath) || (targetApplication == TargetApplications.ohaVisio) || (targetApplication == TargetApplications.ohaProject)))
                                        {
                                            templateStr = Convert.ToString(templateGeneratorType.InvokeMember("GetTemplate",
                                            BindingFlags.InvokeMethod, null, vsdDeployable, new object[] { 20 }));
                                            templateStr = templateStr.Replace("%SAFE_NAMESPACE%", projectFileName);
                                            templateStr = templateStr.Replace("%SAFE_CLASS_NAME%", "MyRibbon");
                                            // Sets the ribbon type per host. Outlook gets both its
                                            // compose and read types in one comma-separated value.
                                            // A host with no matching case leaves
                                            // %SAFE_RIBBON_TYPE% in the text.
                                            switch (targetApplication)
                                            {
                                                case TargetApplications.ohaExcel:
                                                    templateStr = templateStr.Replace("%SAFE_RIBBON_TYPE%", "Microsoft.Excel.Workbook");
                                                    break;
                                                case TargetApplications.ohaOutlook:
                                                    templateStr = templateStr.Replace("%SAFE_RIBBON_TYPE%", "Microsoft.Outlook.Mail.Compose, Microsoft.Outlook.Mail.Read");
                                                    break;
                                                case TargetApplications.ohaPowerPoint:
                                                    templateStr = templateStr.Replace("%SAFE_RIBBON_TYPE%", "Microsoft.PowerPoint.Presentation");
                                                    break;
                                                case TargetApplications.ohaWord:
                                                    templateStr = templateStr.Replace("%SAFE_RIBBON_TYPE%", "Microsoft.Word.Document");
                                                    break;
                                                case TargetApplications.ohaExcel | TargetApplications.ohaWord:

                                                    break;
                                            }

                                            templateStrings = templateStr.Split('^');
                                            if (templateStrings.Length > 0) WriteStrings(Path.Combine(newProjectLocation, @"MyRibbon.Designer.pas"), templateStrings);

                                            templateStr = Convert.ToString(templateGeneratorType.InvokeMember("GetTemplate",
                                            BindingFlags.InvokeMethod, null, vsdDeployable, new object[] { 21 }));
                                            templateStr = templateStr.Replace("%SAFE_NAMESPACE%", projectFileName);
                                            templateStr = templateStr.Replace("%SAFE_CLASS_NAME%", "MyRibbon");
                                            templateStrings = templateStr.Split('^');
                                            if (templateStrings.Length > 0) WriteStrings(Path.Combine(newProjectLocation, @"MyRibbon.pas"), templateStrings);
                                        }
                                    }

                                    // Stays empty unless the certificate is written, and the
                                    // thumbprint placeholder is filled only when it is non-empty.
                                    string signPFXFilePath = string.Empty;
                                    // A signing certificate is created only for Office 12, as
                                    // "<name>.pfx" in the project folder.
                                    if (officeVersion.Equals("12"))
                                    {
                                        FileStream stream = null;
                                        try
                                        {
                                            // The key container is named after the current Windows
                                            // account, so the key material is tied to that user's
                                            // container. KeyNumber and ProviderType are passed as
                                            // set here to CreateCertificate.
                                            CspParameters csp = new CspParameters();
                                            csp.KeyNumber = 2;
                                            csp.KeyContainerName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                                            csp.ProviderType = 1;
                                            byte[] certBlob = CreateCertificate(csp);
                                            stream = new FileStream(Path.Combine(newProjectLocation, projectFileName + ".pfx"), FileMode.Create);
                                            stream.Write(certBlob, 0, certBlob.Length);
                                            // Assigned only after the write succeeds. If
                                            // CreateCertificate or the write throws, the path
                                            // stays empty and %SAFE_THUMBPRINT% is left
                                            // unreplaced.
                                            signPFXFilePath = Path.Combine(newProjectLocation, projectFileName + ".pfx");
                                        }
                                        catch (Exception exc)
                                        {
                                            // A certificate failure is only reported in a message
                                            // box. Project creation continues without a
                                            // certificate.
                                            MessageBox.Show(this, exc.Message, exc.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        }
                                        finally
                                        {
                                            // The stream is closed in every case, so the .pfx file
                                            // is not left open when X509Certificate2 reads it
                                            // below.
                                            if (stream != null)
                                            {
                                                stream.Close();
                                            }
                                        }
                                    }

                                    // create a empty project template...
                                    string strEmptyProject = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Templates) ,@"Empty Project.oxygene"));
                                    // The user's Templates folder holds the temporary template
                                    // file, so it is created if it is missing before WriteStrings
                                    // targets it.
                                    if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Templates)))
                                        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Templates));

                                    // InfoPath, Visio and Project, the same hosts that get no
                                    // ribbon files, request the template with false. All other
                                    // hosts request it with true.
                                    if ((targetApplication == TargetApplications.ohaInfoPath) || (targetApplication == TargetApplications.ohaVisio) || (targetApplication == TargetApplications.ohaProject))
                                        templateStr = GetChromeTemplate(false, officeVersion);
                                    else
                                        templateStr = GetChromeTemplate(true, officeVersion);

                                    // Fills the project-file placeholders from the per-host
                                    // strings chosen earlier. When the host switch did not set a
                                    // value, the placeholder becomes an empty string.
                                    templateStr = templateStr.Replace("%PROJECTNAME%", projectFileName);
                                    if (runtimeVersion != string.Empty)
                                        templateStr = templateStr.Replace("%FRAMEWORK_VERSION%", runtimeVersion);

                                    templateStr = templateStr.Replace("%SAFE_APPTYPE%", strOBDELIXPrismAppType);
                                    templateStr = templateStr.Replace("%SAFE_HOSTNAME%", strHostName);
                                    templateStr = templateStr.Replace("%SAFE_HOSTPACKAGE%", strHostPackage);
                                    templateStr = templateStr.Replace("%SAFE_ITEMTEMPLATES%", strItemTemplates);
                                    templateStr = templateStr.Replace("%SAFE_DEBUGINFO%", strDebugInfo);
                                    templateStr = templateStr.Replace("%SAFE_NAMESPACE%", projectFileName);
                                    templateStr = templateStr.Replace("%SAFE_FEATURE%", strPIAFiles);
                                    templateStr = templateStr.Replace("%SAFE_PIAFEATURE%", strPIAName);
                                    templateStr = templateStr.Replace("%SAFE_OFFICE_VERSION%", officeVersion);
                                    if ( !string.IsNullOrEmpty(signPFXFilePath) )
                                    {
                                        // Reads the certificate back from the .pfx file just
                                        // written, and its thumbprint string goes into the project
                                        // text.
                                        X509Certificate2 certificate = new X509Certificate2(Path.Combine(newProjectLocation, projectFileName + ".pfx"));
                                        templateStr = templateStr.Replace("%SAFE_THUMBPRINT%", certificate.Thumbprint);
                                    }
                                    templateStrings = templateStr.Split('^');
                                    if (templateStrings.Length > 0) WriteStrings(strEmptyProject, templateStrings);

                                    // ...and use it to create the project file...
                                    if (File.Exists(strEmptyProject))
                                    {
                                        // AddFromTemplate copies the temporary template into the
                                        // project folder as "<name>.oxygene" and adds it to the
                                        // solution, exclusive or not. The temporary file is then
                                        // deleted. A missing template file raises an exception,
                                        // which goes to DoError below and skips the reference and
                                        // save steps.
                                        projectObj = solutionObj.AddFromTemplate(strEmptyProject, newProjectLocation, projectFileName + ".oxygene", exclusiveProject);
                                        File.Delete(strEmptyProject);
                                    }
                                    else
                                        throw new Exception("Error while creating an empty template of the project.");

                                    // ...refs...
                                    if (!Directory.Exists(Path.Combine(newProjectLocation, @"Manifests")))
                                        Directory.CreateDirectory(Path.Combine(newProjectLocation, @"Manifests"));

                                    // The project's language-specific object is reached only as
                                    // object, so References, Add and CopyLocal are called through
                                    // reflection. Each added reference is set not to copy locally.
                                    object project = projectObj.Object;
                                    object projectReferences = project.GetType().InvokeMember("References", BindingFlags.GetProperty, null, project, null);
                                    object newProjectReference;

                                    newProjectReference = projectReferences.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, projectReferences, new object[] { "Accessibility.dll" });
                                    newProjectReference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, newProjectReference, new object[] { false });

                                    // Two framework assemblies are added only when the helper
                                    // compare matches runtimeVersion against "3.5". That compare
                                    // can only match a value set to "3.5" above for Office
                                    // versions after 11.
                                    if (NativeMethods.CompareOBDELIXStrings(runtimeVersion, "3.5"))
                                    {
                                        newProjectReference = projectReferences.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, projectReferences, new object[] { "System.Core.dll" });
                                        newProjectReference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, newProjectReference, new object[] { false });

                                        newProjectReference = projectReferences.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, projectReferences, new object[] { "System.Xml.Linq.dll" });
                                        newProjectReference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, newProjectReference, new object[] { false });
                                    }

                                    newProjectReference = projectReferences.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, projectReferences, new object[] { "System.Design.dll" });
                                    newProjectReference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, newProjectReference, new object[] { false });

                                    newProjectReference = projectReferences.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, projectReferences, new object[] { "System.Drawing.dll" });
                                    newProjectReference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, newProjectReference, new object[] { false });

                                    newProjectReference = projectReferences.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, projectReferences, new object[] { "System.Configuration.Install.dll" });
                                    newProjectReference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, newProjectReference, new object[] { false });

                                    newProjectReference = projectReferences.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, projectReferences, new object[] { "System.Windows.Forms.dll" });
                                    newProjectReference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, newProjectReference, new object[] { false });

                                    // Office 11 references the unversioned Office tools and
                                    // runtime assemblies. Later versions reference the v9.0 ones,
                                    // and Outlook also gets its own tools assembly.
                                    if (officeVersion.Equals("11"))
                                    {
                                        newProjectReference = projectReferences.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, projectReferences, new object[] { "Microsoft.Office.Tools.Common" });
                                        newProjectReference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, newProjectReference, new object[] { false });

                                        newProjectReference = projectReferences.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, projectReferences, new object[] { "Microsoft.VisualStudio.Tools.Applications.Runtime" });
                                        newProjectReference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, newProjectReference, new object[] { false });
                                    }
                                    else
                                    {
                                        newProjectReference = projectReferences.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, projectReferences, new object[] { "Microsoft.Office.Tools.Common.v9.0" });
                                        newProjectReference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, newProjectReference, new object[] { false });

                                        newProjectReference = projectReferences.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, projectReferences, new object[] { "Microsoft.Office.Tools.v9.0" });
                                        newProjectReference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, newProjectReference, new object[] { false });

                                        newProjectReference = projectReferences.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, projectReferences, new object[] { "Microsoft.VisualStudio.Tools.Applications.Runtime.v9.0" });
                                        newProjectReference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, newProjectReference, new object[] { false });

                                        if (targetApplication == TargetApplications.ohaOutlook)
                                        {
                                            newProjectReference = projectReferences.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, projectReferences, new object[] { "Microsoft.Office.Tools.Outlook.v9.0" });
                                            newProjectReference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, newProjectReference, new object[] { false });
                                        }
                                    }

                                    // The PIA folder is found two levels above the Visual Studio
                                    // install directory. For officeVersion "12" it is "...\Visual
                                    // Studio Tools for Office\PIA\Office12". Office.dll,
                                    // stdole.dll and the host PIA (for example
                                    // "Microsoft.Office.Interop.Excel.dll") are added only when
                                    // that folder exists. Otherwise no PIA reference is added and
                                    // no error is reported.
                                    string strPiaRootFolder = Path.GetFullPath(Path.Combine(vsInstallDiretory, @"..\..\"));
                                    strPiaRootFolder = Path.Combine(strPiaRootFolder, @"Visual Studio Tools for Office\PIA\Office" + officeVersion);
                                    if (Directory.Exists(strPiaRootFolder))
                                    {
                                        newProjectReference = projectReferences.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, projectReferences, new object[] { Path.Combine(strPiaRootFolder, "Office.dll") });
                                        newProjectReference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, newProjectReference, new object[] { false });

                                        newProjectReference = projectReferences.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, projectReferences, new object[] { Path.Combine(strPiaRootFolder, "stdole.dll") });
                                        newProjectReference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, newProjectReference, new object[] { false });

                                        newProjectReference = projectReferences.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, projectReferences, new object[] { Path.Combine(strPiaRootFolder, strHostTypeName +".dll") });
                                        newProjectReference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, newProjectReference, new object[] { false });
                                    }

                                    // Saves the project under its final file name in the project
                                    // folder.
                                    projectObj.Save(System.IO.Path.Combine(newProjectLocation, projectFileName + ".oxygene"));
                                }
                            }

                            // strSolutionFile is set above only for an exclusive project; a project
                            // added to the open solution is saved with it by SaveSolution.
                            if (strSolutionFile != string.Empty)
                                solutionObj.SaveAs(strSolutionFile);
                        }
                        catch (Exception exc)
                        {
                            // Errors while creating the project are shown but not rethrown, so the
                            // setup step and window arrangement still run.
                            NativeMethods.DoError(this, exc);
                        }

                        #region setup project...
                        // Runs only if the setup checkbox was left checked. Its errors are caught
                        // separately, so a setup failure does not stop the editor from opening.
                        if (isVSTOInstalled)
                        {
                            string[] templateStrings = null;
                            string templateStr = string.Empty;
                            try
                            {
                                if (!Directory.Exists(Path.Combine(newProjectLocation, projectFileName + "Setup")))
                                    Directory.CreateDirectory(Path.Combine(newProjectLocation, projectFileName + "Setup"));

                                // Every listed language fetches the same setup template. Any other
                                // projectType leaves templateStr empty, which then produces an
                                // empty .vdproj file.
                                switch (projectType)
                                {
                                    case OBDELIXProjectLang.CSharp:
                                    case OBDELIXProjectLang.VB:
                                    case OBDELIXProjectLang.Chrome:
                                        templateStr = Convert.ToString(templateGeneratorType.InvokeMember("GetTemplate",
                                        BindingFlags.InvokeMethod, null, vsdDeployable, new object[] { 23 }));
                                        break;
                                }

                                // For the base name "MyAddin", the setup project goes to
                                // "<location>\MyAddinSetup\MyAddinSetup.vdproj".
                                string setupProjectName = projectFileName + "Setup";
                                string strSetupFilePath = Path.Combine(Path.Combine(newProjectLocation, projectFileName + "Setup"), setupProjectName + ".vdproj");
                                
                                templateStr = templateStr.Replace("%SAFE_PROJECT_NAME%", setupProjectName);
                                templateStr = templateStr.Replace("%SAFE_ADDIN_NAME%", projectFileName);

                                // Office 11 add-ins use a "dll.manifest" extension in the setup
                                // text and later versions use "vsto".
                                if (officeVersion.Equals("11"))
                                    templateStr = templateStr.Replace("%SAFE_ADDIN_MANIFESTEXT%", "dll.manifest");
                                else
                                    templateStr = templateStr.Replace("%SAFE_ADDIN_MANIFESTEXT%", "vsto");

                                // Each placeholder gets its own new GUID. Hyphens are removed,
                                // which leaves 32 hex digits, and the text is passed through
                                // ToUpperOBDELIXString. GUID8, GUID10 and GUID12 instead swap
                                // hyphens for underscores, keeping all 36 characters.
                                templateStr = templateStr.Replace("%SAFE_GUID1%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID2%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID3%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID4%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID5%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID6%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID7%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID8%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "_")));
                                templateStr = templateStr.Replace("%SAFE_GUID9%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID10%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "_")));
                                templateStr = templateStr.Replace("%SAFE_GUID11%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID12%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "_")));
                                templateStr = templateStr.Replace("%SAFE_GUID13%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID14%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                // Writes the wizard assembly's own version as
                                // "Major.Minor.Build.Revision".
                                templateStr = templateStr.Replace("%SAFE_ADXVSTO_VERSION%",
                                    string.Format("{0}.{1}.{2}.{3}", GetType().Assembly.GetName().Version.Major, GetType().Assembly.GetName().Version.Minor, GetType().Assembly.GetName().Version.Build, GetType().Assembly.GetName().Version.Revision));
                                // Each backslash in the install path is doubled, so "a\b" is
                                // written as "a\\b". The redistributables folder is the install
                                // path's parent plus "Redistributables", escaped the same way.
                                templateStr = templateStr.Replace("%SAFE_BIN_DIR%", wizInstallPath.Replace("\\", "\\\\"));
                                templateStr = templateStr.Replace("%SAFE_BIN_REDIST%", Path.GetFullPath(Path.Combine(wizInstallPath, @"..\Redistributables")).Replace("\\", "\\\\"));
                                templateStr = templateStr.Replace("%SAFE_GUID15%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID16%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                // Package, product and upgrade codes keep their hyphens and are
                                // wrapped in braces, one new GUID each.
                                templateStr = templateStr.Replace("%SAFE_PACKAGE_CODE%", "{" + NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D")) + "}");
                                templateStr = templateStr.Replace("%SAFE_PRODUCT_CODE%", "{" + NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D")) + "}");
                                templateStr = templateStr.Replace("%SAFE_UPGRADE_CODE%", "{" + NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D")) + "}");
                                templateStr = templateStr.Replace("%SAFE_GUID17%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID18%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID19%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID20%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID21%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID22%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID23%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID24%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID25%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID26%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID27%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID28%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID29%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID30%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID31%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID32%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID33%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID34%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID35%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID36%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID37%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));
                                templateStr = templateStr.Replace("%SAFE_GUID38%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString("D").Replace("-", "")));

                                // The setup text needs the new project's GUID, which is read back
                                // from the saved project file at projectObj.FullName. Any failure,
                                // including a null projectObj, is swallowed and leaves the GUID
                                // empty.
                                XmlTextReader xReader = null;
                                string projectGUID = string.Empty;
                                try
                                {
                                    xReader = new XmlTextReader(projectObj.FullName);
                                    xReader.MoveToContent();
                                    // A CPP project keeps its GUID in a ProjectGUID attribute on
                                    // the root element. Other projects are scanned element by
                                    // element until one whose name the helper matches to
                                    // "PROJECTGUID" is found, and its text content is taken.
                                    if (projectType == OBDELIXProjectLang.CPP)
                                    {
                                        projectGUID = xReader.GetAttribute("ProjectGUID");
                                    }
                                    else
                                    {
                                        xReader.Read();
                                        while (!xReader.EOF)
                                        {
                                            xReader.Read();
                                            xReader.MoveToContent();
                                            if (xReader.NodeType == XmlNodeType.Element)
                                            {
                                                if (NativeMethods.CompareOBDELIXStrings(xReader.Name, "PROJECTGUID"))
                                                {
                                                    projectGUID = xReader.ReadElementContentAsString();
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch { }
                                finally
                                {
                                    if (xReader != null)
                                        xReader.Close();
                                }

                                // If reading failed or no element matched, %SAFE_PROJECT_GUID% is
                                // replaced by an empty string.
                                templateStr = templateStr.Replace("%SAFE_PROJECT_GUID%", projectGUID);

                                templateStrings = templateStr.Split('^');
                                if (templateStrings.Length > 0)
                                {
                                    WriteStrings(strSetupFilePath, templateStrings);
                                     
                                    // With false as its second argument, AddFromFile adds the
                                    // setup project to the current solution instead of replacing
                                    // it. The solution is saved at once, before the deployment
                                    // items are edited.
                                    SD_Project setupProject = solutionObj.AddFromFile(strSetupFilePath, false);
                                    SaveSolution();

                                    //remove shared references
                                    DeployPluginsLib80.IVsdFile fileManifest = null;
                                    DeployPluginsLib80.IVsdAssembly fileHook = null;


                                    // In the setup project, every detected dependency is excluded.
                                    // Plain files are also set not to register. The
                                    // "OBROVIK.VSTO.DLL" assembly is remembered for removal; in
                                    // the non-Chrome branch this happens only when it is not a
                                    // dependency. On Office 11, a ".vsto" file is remembered for
                                    // removal as well.
                                    DeployPluginsLib80.IVsdDeployable vsdStudioObject = setupProject.Object as DeployPluginsLib80.IVsdDeployable;
                                    // Walks every item of the setup project's "File" plugin, using
                                    // the deployment interfaces the setup project's automation
                                    // object is cast to.
                                    DeployPluginsLib80.IVsdFilePlugIn pluginFile = vsdStudioObject.PlugIns.Item("File") as DeployPluginsLib80.IVsdFilePlugIn;
                                    IEnumerator filesEnumerator = pluginFile.Items.GetEnumerator();
                                    while (filesEnumerator.MoveNext())
                                    {
                                        // Items are tested as IVsdAssembly before IVsdFile, so an
                                        // item matching both takes the assembly branch. Only the
                                        // last matching manifest and hook item are remembered.
                                        if (filesEnumerator.Current is DeployPluginsLib80.IVsdAssembly)
                                        {
                                            DeployPluginsLib80.IVsdAssembly assemblyFile = filesEnumerator.Current as DeployPluginsLib80.IVsdAssembly;
                                            if (projectType == OBDELIXProjectLang.Chrome)
                                            {
                                                if (!NativeMethods.CompareOBDELIXStrings(assemblyFile.DisplayName, "OBROVIK.VSTO.DLL"))
                                                {
                                                    // Exclude is set to IsDependency, so a detected
                                                    // dependency is excluded and any other assembly is
                                                    // explicitly kept.
                                                    assemblyFile.Exclude = assemblyFile.IsDependency;
                                                }
                                                else
                                                {
                                                    fileHook = assemblyFile;
                                                }
                                            }
                                            else
                                            {
                                                if (NativeMethods.CompareOBDELIXStrings(assemblyFile.DisplayName, "OBROVIK.VSTO.DLL"))
                                                {
                                                    if (!assemblyFile.IsDependency)
                                                        fileHook = assemblyFile;
                                                }
                                                else
                                                {
                                                    assemblyFile.Exclude = assemblyFile.IsDependency;
                                                }
                                            }
                                        }
                                        else if (filesEnumerator.Current is DeployPluginsLib80.IVsdFile)
                                        {
                                            DeployPluginsLib80.IVsdFile fileAssembly = filesEnumerator.Current as DeployPluginsLib80.IVsdFile;
                                            fileAssembly.Exclude = fileAssembly.IsDependency;
                                            fileAssembly.Register = DeployPluginsLib80.vsdRegisterFile.vsdrfDoNotRegister;
                                            if (officeVersion.Equals("11"))
                                            {
                                                if (NativeMethods.CompareOBDELIXStrings(Path.GetExtension(fileAssembly.Name), ".vsto"))
                                                {
                                                    fileManifest = fileAssembly;
                                                }
                                            }
                                        }
                                    }

                                    // Removal is deferred until the enumeration has finished, so
                                    // the collection is not changed while its enumerator is
                                    // walking it. The solution is saved after each removal.
                                    if (fileManifest != null)
                                    {
                                        pluginFile.Items.RemoveObject((object)fileManifest);
                                        SaveSolution(); 
                                    }
                                    if (fileHook != null)
                                    {
                                        pluginFile.Items.RemoveObject((object)fileHook);
                                        SaveSolution(); 

                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                NativeMethods.DoError(this, exc);
                            }
                        }
                        #endregion //setup project...

                        try
                        {
                            // DTE collections are indexed from 1. The first window whose object is
                            // a setup file-system editor is closed with its changes saved, and the
                            // search stops there.
                            Window window = null;
                            for (int i = 1; i <= application.Windows.Count; i++)
                            {
                                window = application.Windows.Item(i);
                                if (window.Object is IVsdFileSystemEditor)
                                {
                                    window.Close(vsSaveChanges.vsSaveChangesYes);
                                    break;
                                }
                            }

                            // Shows and activates Solution Explorer after the setup editor window
                            // has been closed.
                            Window explorerWin = application.Windows.Item(EnvDTE.Constants.vsWindowKindSolutionExplorer);
                            explorerWin.Visible = true;
                            explorerWin.Activate();

                            SD_ProjectItem prjItem = null;
                            ProjectItems projectItems = null;
                            // A nested item named "ThisAddIn.h" is opened if one exists.
                            // Otherwise, a top-level item whose name without extension is
                            // "ThisAddIn" is opened, for example "ThisAddIn.pas", nested items
                            // or not.
                            createdItemName = "ThisAddIn";
                            // DTE project items are indexed from 1 as well. editorWin also starts
                            // null here, so the top-level name check runs until a match has opened
                            // a window.
                            for (int i = 1; i <= projectObj.ProjectItems.Count; i++)
                            {
                                prjItem = projectObj.ProjectItems.Item(i);
                                projectItems = prjItem.ProjectItems;
                                if (projectItems != null && projectItems.Count > 0)
                                {
                                    for (int j = 1; j <= projectItems.Count; j++)
                                    {
                                        if (NativeMethods.CompareOBDELIXStrings(projectItems.Item(j).Name, createdItemName + @".h"))
                                        {
                                            SD_ProjectItem project = projectItems.Item(j);
                                            editorWin = project.Open(EnvDTE.Constants.vsViewKindCode);
                                            editorWin.Activate();
                                            break;
                                        }
                                    }
                                }
                                if (editorWin == null)
                                {
                                    if (NativeMethods.CompareOBDELIXStrings(Path.GetFileNameWithoutExtension(projectObj.ProjectItems.Item(i).Name), createdItemName))
                                    {
                                        SD_ProjectItem project = projectObj.ProjectItems.Item(i);
                                        editorWin = project.Open(EnvDTE.Constants.vsViewKindCode);
                                        editorWin.Activate();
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
                        // The COM generator is released in every case, whether the block above
                        // completed or threw.
                        if (vsdDeployable != null)
                            NativeMethods.ReleaseComObject(vsdDeployable);
                    }

                    // Reached after OK whether or not the project and setup steps reported errors.
                    return wizardResult.wizardResultSuccess;
                // Retry sends the wizard back out without creating anything. Cancel and every
                // other result also dispose the dialog before returning their own codes.
                case DialogResult.Retry:
                    wizUI.Dispose();
                    return wizardResult.wizardResultBackOut;
                case DialogResult.Cancel:
                   wizUI.Dispose();
                   return wizardResult.wizardResultCancel;
                default:
                   wizUI.Dispose();
                   return wizardResult.wizardResultFailure;
            }
        }
		#endregion NewProject(...)
	}
}
