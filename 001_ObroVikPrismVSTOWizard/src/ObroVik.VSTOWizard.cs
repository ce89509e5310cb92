/*
 * Adds wizard-generated items to Visual Basic and Chrome add-in projects in Visual Studio and
 * reads add-in settings from project files. An add call first checks the project type by streaming
 * the project file's XML, choosing the check from the last three characters of the host's registry
 * root. It then fetches the project's References collection by late binding and matches the
 * trimmed first custom parameter against fixed wizard names. A matching branch makes sure
 * ObroVik.VSTO.dll is referenced, renders a numbered template and hands the file to
 * AddProjectItem, which adds, opens and saves it. GetExtension separately copies host details from
 * the same XML into the caller's variables.
 */
#pragma warning disable 0628

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Security;
using System.Windows.Forms;
using System.Xml;
using EnvDTE;
using dpplg80;

namespace ObroVik.Prism.VSTO.Wizard
{
    public partial class ADXVSTOWizard : IDTWizard, IWin32Window
    {
        /// <summary>
        /// Handles an add-item request for a Visual Basic project. It returns failure without
        /// changing the project when the project type check fails, when an Outlook-only item
        /// targets another host, or when the wizard name matches no branch. Otherwise the result is
        /// whatever AddProjectItem returns for the rendered file.
        /// </summary>
        EnvDTE.wizardResult AddItemToVBProject(String projectName, ProjectItems projectItems, String newItemLocation, String newItemName, String productInstallDirectory, bool runSilent, Object[] customParams, String sdkRoot)
        {
            Object references = null;
            // RegistryRoot must have at least three characters, or Remove throws. The version is
            // its last three: a root ending in "\9.0" gives "9.0", which later selects the project
            // check and is also passed to the template renderer.
            String vsVersion = application.RegistryRoot;
            vsVersion = vsVersion.Remove(0, vsVersion.Length - 3);

            // A "9.0" host needs a project that passes IsVSTO3AddInProject. Every other version
            // needs one that imports OfficeTools2. The two checks exclude each other on the
            // OfficeTools2 import, so one project file never passes both.
            if (NativeMethods.CompareOBDELIXStrings(vsVersion, "9.0"))
            {
                if (!IsVSTO3AddInProject(projectItems.ContainingProject.FullName))
                {
                    MessageBox.Show("The wrong project type.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return EnvDTE.wizardResult.wizardResultFailure;
                }
            }
            else
            {
                if (!IsVSTO2AddInProject(projectItems.ContainingProject.FullName))
                {
                    MessageBox.Show("The wrong project type.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return EnvDTE.wizardResult.wizardResultFailure;
                }
            }

            // ContainingProject.Object is only typed as Object, so References is read by
            // reflection. Any failure here is swallowed and leaves references null, in which case
            // each branch below skips the reference step but still renders and adds the item.
            try
            {
                Object project = projectItems.ContainingProject.Object;
                references = project.GetType().InvokeMember("References", BindingFlags.GetProperty, null, project, null);
            }
            catch
            {
            }
            // The wizard name is the first custom parameter, cast to String and trimmed. A missing
            // parameter or a non-string value throws here, and this method does not catch it.
            String wName = ((String)customParams[0]).Trim();

            // Each branch compares against the full "WIZARD_NAME = ..." line, and the same literal
            // is passed to the renderer. The first match wins, and each branch returns, so later
            // names are never tested once one matches.
            if (NativeMethods.CompareOBDELIXStrings(wName, "WIZARD_NAME = ADXMODULEWIZ"))
            {
                String obdelixRuntime = String.Empty;

                Type t = NativeMethods.GetTypeFromProgID("ADXNET.ADXVSTOWizard", false);
                if (t != null)
                {
                    Uri u = new Uri(t.Assembly.CodeBase);
                    obdelixRuntime = Path.GetFullPath(Path.Combine((Path.GetDirectoryName(u.LocalPath)), @"..\..\"));
                    obdelixRuntime = Path.Combine(obdelixRuntime, "ObroVik.VSTO.dll");
                }

                // The module item is added only when IsModuleExists returns false for that path.
                // When it returns true, control leaves this branch without returning and reaches
                // the final failure return, so no reference or item is added.
                if (!IsModuleExists(obdelixRuntime))
                {
                    if (references != null)
                    {
                        try
                        {
                            // Find by file name avoids adding a second reference. Add runs only
                            // when Find returns null. The new reference is then set to neither
                            // copy locally nor bind to a specific version. Any exception in this
                            // block is swallowed so the item is still rendered.
                            Object obj = references.GetType().InvokeMember("Find", BindingFlags.InvokeMethod, null, references, new Object[] { "ObroVik.VSTO.dll" });
                            if (obj == null)
                            {
                                Object reference = references.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, references,
                                    new Object[] { "ObroVik.VSTO.dll" });
                                if (reference != null)
                                {
                                    reference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, reference, new Object[] { false });
                                    reference.GetType().InvokeMember("SpecificVersion", BindingFlags.SetProperty, null, reference, new Object[] { false });
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                    // Template 2 renders the module item. The false argument is passed the same
                    // way in every branch. AddProjectItem reports failure if the renderer returns
                    // an empty file name.
                    return AddProjectItem(RenderTemplateVB(2, "WIZARD_NAME = ADXMODULEWIZ",
                        newItemName, newItemLocation, projectName, false, sdkRoot, vsVersion), projectItems);
                }
            }
            else if (NativeMethods.CompareOBDELIXStrings(wName, "WIZARD_NAME = OUTLOOKOPTIONSPAGEWIZ"))
            {
                // Options pages and event items are refused unless IsValidApp confirms the project
                // targets "outlook". A message box appears even though runSilent is passed in.
                if (!IsValidApp(projectItems, "outlook"))
                {
                    MessageBox.Show("This item can only be added to the Microsoft Outlook add-in project.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return EnvDTE.wizardResult.wizardResultFailure;
                }
                if (references != null)
                {
                    try
                    {
                        Object obj = references.GetType().InvokeMember("Find", BindingFlags.InvokeMethod, null, references, new Object[] { "ObroVik.VSTO.dll" });
                        if (obj == null)
                        {
                            Object reference = references.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, references,
                                new Object[] { "ObroVik.VSTO.dll" });
                            if (reference != null)
                            {
                                reference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, reference, new Object[] { false });
                                reference.GetType().InvokeMember("SpecificVersion", BindingFlags.SetProperty, null, reference, new Object[] { false });
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // Template 7 is used for the Outlook options page. The reference block above it is
                // the same Find-then-Add sequence used in the module branch.
                return AddProjectItem(RenderTemplateVB(7, "WIZARD_NAME = OUTLOOKOPTIONSPAGEWIZ",
                    newItemName, newItemLocation, projectName, false, sdkRoot, vsVersion), projectItems);
            }
            else if (NativeMethods.CompareOBDELIXStrings(wName, "WIZARD_NAME = OUTLOOKITEMSEVENTSWIZ"))
            {
                if (!IsValidApp(projectItems, "outlook"))
                {
                    MessageBox.Show("This item can only be added to the Microsoft Outlook add-in project.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return EnvDTE.wizardResult.wizardResultFailure;
                }
                if (references != null)
                {
                    try
                    {
                        Object obj = references.GetType().InvokeMember("Find", BindingFlags.InvokeMethod, null, references, new Object[] { "ObroVik.VSTO.dll" });
                        if (obj == null)
                        {
                            Object reference = references.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, references,
                                new Object[] { "ObroVik.VSTO.dll" });
                            if (reference != null)
                            {
                                reference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, reference, new Object[] { false });
                                reference.GetType().InvokeMember("SpecificVersion", BindingFlags.SetProperty, null, reference, new Object[] { false });
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // Template 8 is used for the Outlook items-events item.
                return AddProjectItem(RenderTemplateVB(8, "WIZARD_NAME = OUTLOOKITEMSEVENTSWIZ",
                    newItemName, newItemLocation, projectName, false, sdkRoot, vsVersion), projectItems);
            }
            else if (NativeMethods.CompareOBDELIXStrings(wName, "WIZARD_NAME = OUTLOOKFOLDERSEVENTSWIZ"))
            {
                if (!IsValidApp(projectItems, "outlook"))
                {
                    MessageBox.Show("This item can only be added to the Microsoft Outlook add-in project.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return EnvDTE.wizardResult.wizardResultFailure;
                }
                if (references != null)
                {
                    try
                    {
                        Object obj = references.GetType().InvokeMember("Find", BindingFlags.InvokeMethod, null, references, new Object[] { "ObroVik.VSTO.dll" });
                        if (obj == null)
                        {
                            Object reference = references.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, references,
                                new Object[] { "ObroVik.VSTO.dll" });
                            if (reference != null)
                            {
                                reference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, reference, new Object[] { false });
                                reference.GetType().InvokeMember("SpecificVersion", BindingFlags.SetProperty, null, reference, new Object[] { false });
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // Template 9 is used for the Outlook folders-events item.
                return AddProjectItem(RenderTemplateVB(9, "WIZARD_NAME = OUTLOOKFOLDERSEVENTSWIZ",
                    newItemName, newItemLocation, projectName, false, sdkRoot, vsVersion), projectItems);
            }
            else if (NativeMethods.CompareOBDELIXStrings(wName, "WIZARD_NAME = OUTLOOKITEMEVENTSWIZ"))
            {
                if (!IsValidApp(projectItems, "outlook"))
                {
                    MessageBox.Show("This item can only be added to the Microsoft Outlook add-in project.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return EnvDTE.wizardResult.wizardResultFailure;
                }
                if (references != null)
                {
                    try
                    {
                        Object obj = references.GetType().InvokeMember("Find", BindingFlags.InvokeMethod, null, references, new Object[] { "ObroVik.VSTO.dll" });
                        if (obj == null)
                        {
                            Object reference = references.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, references,
                                new Object[] { "ObroVik.VSTO.dll" });
                            if (reference != null)
                            {
                                reference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, reference, new Object[] { false });
                                reference.GetType().InvokeMember("SpecificVersion", BindingFlags.SetProperty, null, reference, new Object[] { false });
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // Template 10 is used for the Outlook single-item events item.
                return AddProjectItem(RenderTemplateVB(10, "WIZARD_NAME = OUTLOOKITEMEVENTSWIZ",
                    newItemName, newItemLocation, projectName, false, sdkRoot, vsVersion), projectItems);
            }
            else if (NativeMethods.CompareOBDELIXStrings(wName, "WIZARD_NAME = ADXCLICKONCEMODULEWIZ"))
            {
                // In this Visual Basic path the ClickOnce module has no Outlook host check, unlike
                // the matching branch in AddItemToChromeProject. It only ensures the reference
                // exists.
                if (references != null)
                {
                    try
                    {
                        Object obj = references.GetType().InvokeMember("Find", BindingFlags.InvokeMethod, null, references, new Object[] { "ObroVik.VSTO.dll" });
                        if (obj == null)
                        {
                            Object reference = references.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, references,
                                new Object[] { "ObroVik.VSTO.dll" });
                            if (reference != null)
                            {
                                reference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, reference, new Object[] { false });
                                reference.GetType().InvokeMember("SpecificVersion", BindingFlags.SetProperty, null, reference, new Object[] { false });
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // Template 12 is used for the ClickOnce module.
                return AddProjectItem(RenderTemplateVB(12, "WIZARD_NAME = ADXCLICKONCEMODULEWIZ",
                    newItemName, newItemLocation, projectName, false, sdkRoot, vsVersion), projectItems);
            }
            // Reached for an unknown wizard name, or for the module branch when IsModuleExists
            // returned true.
            return EnvDTE.wizardResult.wizardResultFailure;
        }

        /// <summary>
        /// Works like AddItemToVBProject for Chrome projects, with four differences. There is no
        /// module wizard branch. The ClickOnce item also requires an Outlook host. The reference is
        /// added without a Find check, and only CopyLocal is set. RenderTemplateChrome takes a
        /// trailing null argument and uses its own template numbers.
        /// </summary>
        EnvDTE.wizardResult AddItemToChromeProject(String projectName, ProjectItems projectItems, String newItemLocation, String newItemName, String productInstallDirectory, bool runSilent, Object[] customParams, String sdkRoot)
        {
            Object references = null;
            String vsVersion = application.RegistryRoot;
            vsVersion = vsVersion.Remove(0, vsVersion.Length - 3);

            // Uses the same version slicing and project type rule as the Visual Basic path. An
            // unsupported project is rejected before the References collection is read.
            if (NativeMethods.CompareOBDELIXStrings(vsVersion, "9.0"))
            {
                if (!IsVSTO3AddInProject(projectItems.ContainingProject.FullName))
                {
                    MessageBox.Show("The wrong project type.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return EnvDTE.wizardResult.wizardResultFailure;
                }
            }
            else
            {
                if (!IsVSTO2AddInProject(projectItems.ContainingProject.FullName))
                {
                    MessageBox.Show("The wrong project type.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return EnvDTE.wizardResult.wizardResultFailure;
                }
            }

            try
            {
                Object project = projectItems.ContainingProject.Object;
                references = project.GetType().InvokeMember("References", BindingFlags.GetProperty, null, project, null);
            }
            catch 
            {
            }
            // The same cast-and-trim rule as in the Visual Basic path applies. A missing first
            // parameter throws out of this method.
            String wName = ((String)customParams[0]).Trim();

            if (NativeMethods.CompareOBDELIXStrings(wName, "WIZARD_NAME = OUTLOOKOPTIONSPAGEWIZ"))
            {
                if (!IsValidApp(projectItems, "outlook"))
                {
                    MessageBox.Show("This item can only be added to the Microsoft Outlook add-in project.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return EnvDTE.wizardResult.wizardResultFailure;
                }
                if (references != null)
                {
                    try
                    {
                        // Add is called directly, without first checking whether the reference
                        // exists. Any exception, including one raised for an existing reference,
                        // is swallowed and rendering continues.
                        Object reference = references.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, references,
                            new Object[] { "ObroVik.VSTO.dll" });
                        if (reference != null)
                        {
                            reference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, reference, new Object[] { false });
                        }
                    }
                    catch
                    {
                    }
                }
                // Template 24 is used for the Outlook options page.
                return AddProjectItem(RenderTemplateChrome(24, "WIZARD_NAME = OUTLOOKOPTIONSPAGEWIZ",
                    newItemName, newItemLocation, projectName, false, sdkRoot, vsVersion, null), projectItems);
            }
            else if (NativeMethods.CompareOBDELIXStrings(wName, "WIZARD_NAME = OUTLOOKITEMSEVENTSWIZ"))
            {
                if (!IsValidApp(projectItems, "outlook"))
                {
                    MessageBox.Show("This item can only be added to the Microsoft Outlook add-in project.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return EnvDTE.wizardResult.wizardResultFailure;
                }
                if (references != null)
                {
                    try
                    {
                        Object reference = references.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, references,
                            new Object[] { "ObroVik.VSTO.dll" });
                        if (reference != null)
                        {
                            reference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, reference, new Object[] { false });
                        }
                    }
                    catch
                    {
                    }
                }
                // Template 26 is used for items events. The numbering does not follow branch
                // order, since folders events below use 25.
                return AddProjectItem(RenderTemplateChrome(26, "WIZARD_NAME = OUTLOOKITEMSEVENTSWIZ",
                    newItemName, newItemLocation, projectName, false, sdkRoot, vsVersion, null), projectItems);
            }
            else if (NativeMethods.CompareOBDELIXStrings(wName, "WIZARD_NAME = OUTLOOKFOLDERSEVENTSWIZ"))
            {
                if (!IsValidApp(projectItems, "outlook"))
                {
                    MessageBox.Show("This item can only be added to the Microsoft Outlook add-in project.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return EnvDTE.wizardResult.wizardResultFailure;
                }
                if (references != null)
                {
                    try
                    {
                        Object reference = references.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, references,
                            new Object[] { "ObroVik.VSTO.dll" });
                        if (reference != null)
                        {
                            reference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, reference, new Object[] { false });
                        }
                    }
                    catch
                    {
                    }
                }
                // Template 25 is used for folders events.
                return AddProjectItem(RenderTemplateChrome(25, "WIZARD_NAME = OUTLOOKFOLDERSEVENTSWIZ",
                    newItemName, newItemLocation, projectName, false, sdkRoot, vsVersion, null), projectItems);
            }
            else if (NativeMethods.CompareOBDELIXStrings(wName, "WIZARD_NAME = OUTLOOKITEMEVENTSWIZ"))
            {
                if (!IsValidApp(projectItems, "outlook"))
                {
                    MessageBox.Show("This item can only be added to the Microsoft Outlook add-in project.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return EnvDTE.wizardResult.wizardResultFailure;
                }
                if (references != null)
                {
                    try
                    {
                        Object reference = references.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, references,
                            new Object[] { "ObroVik.VSTO.dll" });
                        if (reference != null)
                        {
                            reference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, reference, new Object[] { false });
                        }
                    }
                    catch
                    {
                    }
                }
                // Template 27 is used for single-item events.
                return AddProjectItem(RenderTemplateChrome(27, "WIZARD_NAME = OUTLOOKITEMEVENTSWIZ",
                    newItemName, newItemLocation, projectName, false, sdkRoot, vsVersion, null), projectItems);
            }
            else if (NativeMethods.CompareOBDELIXStrings(wName, "WIZARD_NAME = ADXCLICKONCEMODULEWIZ"))
            {
                if (!IsValidApp(projectItems, "outlook"))
                {
                    MessageBox.Show("This item can only be added to the Microsoft Outlook add-in project.", "ObroVik for VSTO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return EnvDTE.wizardResult.wizardResultFailure;
                }
                if (references != null)
                {
                    try
                    {
                        Object reference = references.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, references,
                            new Object[] { "ObroVik.VSTO.dll" });
                        if (reference != null)
                        {
                            reference.GetType().InvokeMember("CopyLocal", BindingFlags.SetProperty, null, reference, new Object[] { false });
                        }
                    }
                    catch
                    {
                    }
                }
                // Template 28 is used for the ClickOnce module.
                return AddProjectItem(RenderTemplateChrome(28, "WIZARD_NAME = ADXCLICKONCEMODULEWIZ",
                    newItemName, newItemLocation, projectName, false, sdkRoot, vsVersion, null), projectItems);
            }

            // Reached only when the wizard name matches none of the five Chrome branches. The
            // project is left unchanged.
            return EnvDTE.wizardResult.wizardResultFailure;
        }

        /// <summary>
        /// Adds the rendered file to the project, opens it in the designer view, activates that
        /// window, and saves the containing project to its own path. An empty file name means
        /// rendering produced nothing and yields failure without an error message. Any exception
        /// from these steps is reported through DoError, with this wizard as the owner window, and
        /// also yields failure.
        /// </summary>
        wizardResult AddProjectItem(String fileName, ProjectItems projectItems)
        {
            try
            {
                if (fileName != String.Empty)
                {
                    ProjectItem item = projectItems.AddFromFile(fileName);
                    item.Open(EnvDTE.Constants.vsViewKindDesigner).Activate();

                    // The save happens only after the item has been added and opened. If opening
                    // throws, the project is not saved by this method.
                    projectItems.ContainingProject.Save(projectItems.ContainingProject.FullName);

                    return wizardResult.wizardResultSuccess;
                }
            }
            catch (Exception ex)
            {
                NativeMethods.DoError(this, ex);
            }
            return wizardResult.wizardResultFailure;
        }

        /// <summary>
        /// Returns true when the project file lists a VSTO compatible product with a non-empty
        /// Code. Returns false at once when an Import element reached by the scan references
        /// OfficeTools2. Errors opening or parsing the file propagate to the caller, and the
        /// finally block still closes the reader.
        /// </summary>
        bool IsVSTO3AddInProject(String fileName)
        {
            bool vstoProject = false;
            XmlTextReader textReader = null;
            String sName = string.Empty;
            String sType = string.Empty;
            try
            {

                textReader = new XmlTextReader(fileName);
                // With no resolver, external DTDs and entities referenced by the project file are
                // not loaded while it is read.
                textReader.XmlResolver = null;
                // MoveToContent moves onto the root element, and Read steps inside it, so the loop
                // below starts among the root's children.
                textReader.MoveToContent();
                textReader.Read();
                while (!textReader.EOF)
                {
                    textReader.Read();
                    // MoveToContent skips whitespace, comments and processing instructions, so the
                    // element test below sees the next real node.
                    textReader.MoveToContent();

                    if (textReader.NodeType == XmlNodeType.Element)
                    {
                        if (NativeMethods.CompareOBDELIXStrings(textReader.Name, "ProjectExtensions"))
                        {
                            // These forward-only reads must find ProjectProperties, Host and
                            // VSTO_CompatibleProducts in that document order. Product must then be
                            // a descendant of VSTO_CompatibleProducts. A failed ReadToFollowing
                            // leaves the reader at end of file, which ends the loop with the
                            // result still false.
                            if (textReader.ReadToFollowing("ProjectProperties"))
                            {
                                if (textReader.ReadToFollowing("Host"))
                                {
                                    if (textReader.ReadToFollowing("VSTO_CompatibleProducts"))
                                    {
                                        if (textReader.ReadToDescendant("Product"))
                                        {
                                            // Only the first Product is read, and any non-empty
                                            // Code counts. Scanning continues after a match so
                                            // that a later OfficeTools2 import can still return
                                            // false.
                                            sName = textReader.GetAttribute("Code");
                                            if (!String.IsNullOrEmpty(sName))
                                            {
                                                if (!String.IsNullOrEmpty(sName))
                                                    vstoProject = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (NativeMethods.CompareOBDELIXStrings(textReader.Name, "Import"))
                        {
                            // Compares by substring on the Project attribute, so any imported path
                            // containing OfficeTools2 marks the file as not matching this check.
                            sName = textReader.GetAttribute("Project");
                            if (!String.IsNullOrEmpty(sName))
                            {
                                if (NativeMethods.IndexOfOBDELIXString(sName, "OfficeTools2") > -1)
                                    return false;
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
            return vstoProject;
        }

        /// <summary>
        /// Returns true as soon as an Import element's Project attribute contains OfficeTools2.
        /// Otherwise it scans to the end and returns false. Reader errors propagate to the caller
        /// after the reader is closed.
        /// </summary>
        bool IsVSTO2AddInProject(String fileName)
        {
            XmlTextReader textReader = null;
            String sName = string.Empty;
            String sType = string.Empty;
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
                        if (NativeMethods.CompareOBDELIXStrings(textReader.Name, "Import"))
                        {
                            // An Import without a Project attribute gives null or empty and is
                            // skipped.
                            sName = textReader.GetAttribute("Project");
                            if (!String.IsNullOrEmpty(sName))
                            {
                                if (NativeMethods.IndexOfOBDELIXString(sName, "OfficeTools2") > -1)
                                    return true;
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
            return false;
        }

        /// <summary>
        /// Scans the project file for the first ProjectExtensions element and copies its host
        /// settings into the ref arguments. It returns true once a Host element is reached. A false
        /// result can still have overwritten appType and officeVersion. An argument whose element
        /// is never reached keeps the caller's value.
        /// </summary>
        bool GetExtension(String fileName, ref String appType, ref String hostName, ref String canonicalName, ref String productGuid, ref String officeVersion)
        {
            XmlTextReader textReader = null;
            String sName = string.Empty;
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
                                // GetAttribute returns null for a missing attribute, so these ref
                                // values can become null even when the element exists.
                                appType = textReader.GetAttribute("ApplicationType");
                                officeVersion = textReader.GetAttribute("OfficeVersion");

                                if (textReader.ReadToFollowing("Host"))
                                {
                                    hostName = textReader.GetAttribute("Name");

                                    // Reads only move forward, so HostItem must come after Host,
                                    // and VSTO_CompatibleProducts after HostItem. If HostItem is
                                    // missing, the reader hits end of file and productGuid is left
                                    // unchanged.
                                    if (textReader.ReadToFollowing("HostItem"))
                                        canonicalName = textReader.GetAttribute("CanonicalName");

                                    if (textReader.ReadToFollowing("VSTO_CompatibleProducts"))
                                    {
                                        if (textReader.ReadToDescendant("Product"))
                                        {
                                            productGuid = textReader.GetAttribute("Code");
                                        }
                                    }
                                    // Success depends only on finding Host. A missing HostItem or
                                    // Product still returns true with those arguments untouched.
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
            // Reached when no ProjectExtensions element exists, or when ProjectProperties or Host
            // is not found after it. Either way the forward reads exhaust the file.
            return false;
        }
    }
}
