/*
 * Builds two text templates for an Office add-in project whose code files use the .pas extension
 * and build through the Oxygene MSBuild targets: the host-item XML that describes the ThisAddIn
 * class, and the MSBuild project file around it. Both methods choose their content by comparing
 * officeVersion with the exact string "11". That string gets the older layout, and any other
 * value, such as "12", gets the newer one. The returned strings keep their percent-delimited
 * tokens, such as %PROJECTNAME% and %SAFE_NAMESPACE%, and their trailing carets as written. The
 * two methods share no state and read no fields, so they can be called in either order.
 */
using System;
using System.Windows.Forms;

using EnvDTE;
using TargetApplications = ObroVik.OBDELIXOfficeHostApp;

namespace ObroVik.Prism.VSTO.Wizard
{
    public partial class ADXVSTOWizard : IDTWizard, IWin32Window
    {
        /// <summary>
        /// Returns the host-item XML for ThisAddIn, chosen by host application and then by Office
        /// version. For "11", each case appends a header without an interfaceType attribute, one
        /// Application hostObject and the closing tag, and none of these fragments ends with a
        /// caret. For any other version, the header gains interfaceType IOfficeEntryPoint, and
        /// every fragment except the closing tag ends with a caret. Example: ohaWord with "12"
        /// yields the BOM, the header, then Application, CustomTaskPanes and VstoSmartTags, then
        /// the closing tag.
        /// </summary>
        private string GetThisAddInXML(TargetApplications appType, string officeVersion)
        {
            // The result starts with the byte order mark U+FEFF, which the UTF-8 writer puts on
            // disk as the bytes EF BB BF.
            string thisAddInXML = char.ConvertFromUtf32(0xFEFF);

            // Every case starts with the same hostItem header, and the host application only
            // changes the interop type named on the Application hostObject. An appType outside the
            // seven cases matches nothing, and the method then returns only the BOM.
            switch (appType)
            {
                // For Excel, version "11" declares only the Application object. Every other
                // version adds both the CustomTaskPanes and VstoSmartTags host controls, the same
                // set the Word case produces.
                case TargetApplications.ohaExcel:
                    // Equals is an exact ordinal match, so "11.0" or " 11" falls to the else
                    // branch. A null officeVersion throws NullReferenceException here, but only
                    // after appType has matched one of the cases.
                    if (officeVersion.Equals("11"))
                    {
                        // The version-11 header uses baseType AddIn with no interfaceType
                        // attribute. The %SAFE_NAMESPACE% token is appended as literal text.
                        thisAddInXML += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:namespace=\"%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">";
                        // The name, identifier and cookie are all "Application"; only
                        // hostitem:type changes between host applications.
                        thisAddInXML += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" hostitem:type=\"Microsoft.Office.Interop.Excel.Application\" hostitem:cookie=\"Application\" hostitem:modifier=\"Internal\" />";
                        // None of the three version-11 fragments ends with a caret, while the else
                        // branch puts one after each fragment except the closing tag. The two
                        // outputs therefore differ in that separator as well as in their content.
                        thisAddInXML += "</hostitem:hostItem>";
                    }
                    else
                    {
                        // Apart from the added hostitem:interfaceType attribute, this header
                        // matches the version-11 header attribute for attribute.
                        thisAddInXML += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:interfaceType=\"Microsoft.VisualStudio.Tools.Office.IOfficeEntryPoint\" hostitem:namespace=\"%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">^";
                        thisAddInXML += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" hostitem:type=\"Microsoft.Office.Interop.Excel.Application\" hostitem:cookie=\"Application\" hostitem:modifier=\"Internal\" />^";
                        // CustomTaskPanes is declared as a hostControl rather than a hostObject,
                        // and it carries primaryCookie instead of cookie.
                        thisAddInXML += "  <hostitem:hostControl hostitem:name=\"CustomTaskPanes\" hostitem:identifier=\"CustomTaskPanes\" hostitem:type=\"Microsoft.Office.Tools.CustomTaskPaneCollection\" hostitem:primaryCookie=\"CustomTaskPanes\" hostitem:modifier=\"Internal\" />^";
                        // VstoSmartTags is appended only in the Excel and Word cases.
                        thisAddInXML += "  <hostitem:hostControl hostitem:name=\"VstoSmartTags\" hostitem:identifier=\"VstoSmartTags\" hostitem:type=\"Microsoft.Office.Tools.SmartTagCollection\" hostitem:primaryCookie=\"VstoSmartTags\" hostitem:modifier=\"Internal\" />^";
                        thisAddInXML += "</hostitem:hostItem>";
                    }
                    break;

                // InfoPath follows the Excel pattern, but its newer branch declares
                // CustomTaskPanes and no VstoSmartTags.
                case TargetApplications.ohaInfoPath:
                    if (officeVersion.Equals("11"))
                    {
                        // The header and closing tag are identical to the Excel version-11 ones;
                        // only the interop type on the next line differs.
                        thisAddInXML += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:namespace=\"%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">";
                        thisAddInXML += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" hostitem:type=\"Microsoft.Office.Interop.InfoPath.Application\" hostitem:cookie=\"Application\" hostitem:modifier=\"Internal\" />";
                        thisAddInXML += "</hostitem:hostItem>";
                    }
                    else
                    {
                        thisAddInXML += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:interfaceType=\"Microsoft.VisualStudio.Tools.Office.IOfficeEntryPoint\" hostitem:namespace=\"%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">^";
                        thisAddInXML += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" hostitem:type=\"Microsoft.Office.Interop.InfoPath.Application\" hostitem:cookie=\"Application\" hostitem:modifier=\"Internal\" />^";
                        // This is the only host control for InfoPath, so the closing tag follows
                        // directly.
                        thisAddInXML += "  <hostitem:hostControl hostitem:name=\"CustomTaskPanes\" hostitem:identifier=\"CustomTaskPanes\" hostitem:type=\"Microsoft.Office.Tools.CustomTaskPaneCollection\" hostitem:primaryCookie=\"CustomTaskPanes\" hostitem:modifier=\"Internal\" />^";
                        thisAddInXML += "</hostitem:hostItem>";
                    }
                    break;

                // For Outlook, the version-11 branch keeps the plain AddIn base type, as the other
                // cases do.
                case TargetApplications.ohaOutlook:
                    if (officeVersion.Equals("11"))
                    {
                        thisAddInXML += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:namespace=\"%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">";
                        thisAddInXML += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" hostitem:type=\"Microsoft.Office.Interop.Outlook.Application\" hostitem:cookie=\"Application\" hostitem:modifier=\"Internal\" />";
                        thisAddInXML += "</hostitem:hostItem>";
                    }
                    else
                    {
                        // Outlook is the only case whose newer-version header changes baseType,
                        // here to Microsoft.Office.Tools.Outlook.OutlookAddIn; the other
                        // attributes stay the same as in the other cases.
                        thisAddInXML += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.Outlook.OutlookAddIn\" hostitem:interfaceType=\"Microsoft.VisualStudio.Tools.Office.IOfficeEntryPoint\" hostitem:namespace=\"%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">^";
                        thisAddInXML += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" hostitem:type=\"Microsoft.Office.Interop.Outlook.Application\" hostitem:cookie=\"Application\" hostitem:modifier=\"Internal\" />^";
                        // Like InfoPath and PowerPoint, Outlook gets CustomTaskPanes but no smart
                        // tags.
                        thisAddInXML += "  <hostitem:hostControl hostitem:name=\"CustomTaskPanes\" hostitem:identifier=\"CustomTaskPanes\" hostitem:type=\"Microsoft.Office.Tools.CustomTaskPaneCollection\" hostitem:primaryCookie=\"CustomTaskPanes\" hostitem:modifier=\"Internal\" />^";
                        thisAddInXML += "</hostitem:hostItem>";
                    }
                    break;

                // PowerPoint has the same shape as InfoPath: the newer branch adds CustomTaskPanes
                // and nothing else.
                case TargetApplications.ohaPowerPoint:
                    if (officeVersion.Equals("11"))
                    {
                        thisAddInXML += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:namespace=\"%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">";
                        thisAddInXML += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" hostitem:type=\"Microsoft.Office.Interop.PowerPoint.Application\" hostitem:cookie=\"Application\" hostitem:modifier=\"Internal\" />";
                        thisAddInXML += "</hostitem:hostItem>";
                    }
                    else
                    {
                        thisAddInXML += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:interfaceType=\"Microsoft.VisualStudio.Tools.Office.IOfficeEntryPoint\" hostitem:namespace=\"%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">^";
                        thisAddInXML += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" hostitem:type=\"Microsoft.Office.Interop.PowerPoint.Application\" hostitem:cookie=\"Application\" hostitem:modifier=\"Internal\" />^";
                        thisAddInXML += "  <hostitem:hostControl hostitem:name=\"CustomTaskPanes\" hostitem:identifier=\"CustomTaskPanes\" hostitem:type=\"Microsoft.Office.Tools.CustomTaskPaneCollection\" hostitem:primaryCookie=\"CustomTaskPanes\" hostitem:modifier=\"Internal\" />^";
                        thisAddInXML += "</hostitem:hostItem>";
                    }
                    break;

                // Project names its interop type under the MSProject namespace rather than
                // Project.
                case TargetApplications.ohaProject:
                    if (officeVersion.Equals("11"))
                    {
                        thisAddInXML += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:namespace=\"%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">";
                        thisAddInXML += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" hostitem:type=\"Microsoft.Office.Interop.MSProject.Application\" hostitem:cookie=\"Application\" hostitem:modifier=\"Internal\" />";
                        thisAddInXML += "</hostitem:hostItem>";
                    }
                    else
                    {
                        // The newer branch for Project declares no host controls, only the
                        // Application object.
                        thisAddInXML += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:interfaceType=\"Microsoft.VisualStudio.Tools.Office.IOfficeEntryPoint\" hostitem:namespace=\"%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">^";
                        thisAddInXML += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" hostitem:type=\"Microsoft.Office.Interop.MSProject.Application\" hostitem:cookie=\"Application\" hostitem:modifier=\"Internal\" />^";
                        // The closing tag follows Application directly, so no CustomTaskPanes
                        // entry is emitted for Project.
                        thisAddInXML += "</hostitem:hostItem>";
                    }
                    break;

                // Visio has the same shape as Project: Application only, in both branches.
                case TargetApplications.ohaVisio:
                    if (officeVersion.Equals("11"))
                    {
                        thisAddInXML += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:namespace=\"%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">";
                        thisAddInXML += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" hostitem:type=\"Microsoft.Office.Interop.Visio.Application\" hostitem:cookie=\"Application\" hostitem:modifier=\"Internal\" />";
                        thisAddInXML += "</hostitem:hostItem>";
                    }
                    else
                    {
                        thisAddInXML += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:interfaceType=\"Microsoft.VisualStudio.Tools.Office.IOfficeEntryPoint\" hostitem:namespace=\"%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">^";
                        thisAddInXML += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" hostitem:type=\"Microsoft.Office.Interop.Visio.Application\" hostitem:cookie=\"Application\" hostitem:modifier=\"Internal\" />^";
                        // The closing tag follows Application directly; Visio gets no host
                        // controls.
                        thisAddInXML += "</hostitem:hostItem>";
                    }
                    break;

                // Word mirrors Excel: its newer branch declares both CustomTaskPanes and
                // VstoSmartTags.
                case TargetApplications.ohaWord:
                    if (officeVersion.Equals("11"))
                    {
                        thisAddInXML += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:namespace=\"%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">";
                        thisAddInXML += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" hostitem:type=\"Microsoft.Office.Interop.Word.Application\" hostitem:cookie=\"Application\" hostitem:modifier=\"Internal\" />";
                        thisAddInXML += "</hostitem:hostItem>";
                    }
                    else
                    {
                        // This header is the same as the shared newer-version header; only the
                        // Application type on the next line names Word.
                        thisAddInXML += "<hostitem:hostItem hostitem:baseType=\"Microsoft.Office.Tools.AddIn\" hostitem:interfaceType=\"Microsoft.VisualStudio.Tools.Office.IOfficeEntryPoint\" hostitem:namespace=\"%SAFE_NAMESPACE%\" hostitem:className=\"ThisAddIn\" hostitem:identifier=\"ThisAddIn\" hostitem:primaryCookie=\"AddIn\" hostitem:master=\"true\" hostitem:startupIndex=\"0\" xmlns:hostitem=\"http://schemas.microsoft.com/2004/VisualStudio/Tools/Applications/HostItem.xsd\">^";
                        thisAddInXML += "  <hostitem:hostObject hostitem:name=\"Application\" hostitem:identifier=\"Application\" hostitem:type=\"Microsoft.Office.Interop.Word.Application\" hostitem:cookie=\"Application\" hostitem:modifier=\"Internal\" />^";
                        thisAddInXML += "  <hostitem:hostControl hostitem:name=\"CustomTaskPanes\" hostitem:identifier=\"CustomTaskPanes\" hostitem:type=\"Microsoft.Office.Tools.CustomTaskPaneCollection\" hostitem:primaryCookie=\"CustomTaskPanes\" hostitem:modifier=\"Internal\" />^";
                        thisAddInXML += "  <hostitem:hostControl hostitem:name=\"VstoSmartTags\" hostitem:identifier=\"VstoSmartTags\" hostitem:type=\"Microsoft.Office.Tools.SmartTagCollection\" hostitem:primaryCookie=\"VstoSmartTags\" hostitem:modifier=\"Internal\" />^";
                        thisAddInXML += "</hostitem:hostItem>";
                    }
                    break;
            }
            // The string is returned exactly as it was concatenated. Nothing here parses it as XML
            // or escapes any part of it, so the tokens and the carets reach the caller verbatim.
            return thisAddInXML;
        }

        /// <summary>
        /// Returns the MSBuild project text for the add-in. "11" selects the Office2003 targets
        /// file and a CurrentUser add-in registry key, with no manifest signing. Any other value
        /// selects the Office2007 targets file, three bootstrapper packages, and manifest signing
        /// with a .pfx file. In that branch only, it also adds two MyRibbon compile items when
        /// ribbonSupport is true. Example: (true, "12") includes MyRibbon.pas and
        /// MyRibbon.Designer.pas, while (true, "11") does not.
        /// </summary>
        private string GetChromeTemplate(bool ribbonSupport, string officeVersion)
        {
            // Starts as an empty string, not with a BOM as the host-item XML does. A null
            // officeVersion throws at the next line, before anything is appended.
            string proj = string.Empty;

            // This uses the same exact match on "11" as GetThisAddInXML, so both methods pick
            // matching branches for the same officeVersion string.
            if (officeVersion.Equals("11"))
            {
                // The opening Project element, with ToolsVersion 3.5 and the msbuild/2003
                // namespace, is identical in both branches.
                proj += "<Project DefaultTargets=\"Build\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\" ToolsVersion=\"3.5\">^";
                proj += "  <PropertyGroup>^";
                proj += "    <RootNamespace>%PROJECTNAME%</RootNamespace>^";
                proj += "    <OutputType>library</OutputType>^";
                proj += "    <AssemblyName>%PROJECTNAME%</AssemblyName>^";
                // %FRAMEWORK_VERSION% follows a literal v, so a token value of 3.5 would read v3.5
                // in this element.
                proj += "    <TargetFrameworkVersion>v%FRAMEWORK_VERSION%</TargetFrameworkVersion>^";
                proj += "    <AllowGlobals>False</AllowGlobals>^";
                proj += "    <AllowLegacyOutParams>False</AllowLegacyOutParams>^";
                proj += "    <AllowLegacyCreate>False</AllowLegacyCreate>^";
                // Configuration falls back to Debug only when the build passes no configuration.
                // The Debug and Release groups below are keyed off this value.
                proj += "    <Configuration Condition=\"'$(Configuration)' == ''\">Debug</Configuration>^";
                proj += "  </PropertyGroup>^";
                proj += "  <PropertyGroup>^";
                // Only the version-11 project writes AddinRegistryHive and AddinRegistryKey; the
                // newer branch has an OfficeApplication property in their place.
                proj += "    <AddinRegistryHive>CurrentUser</AddinRegistryHive>^";
                // Each doubled backslash in the C# literal becomes one backslash in the output, so
                // %SAFE_HOSTNAME% sits between Office and Addins in the key path.
                proj += "    <AddinRegistryKey>Software\\Microsoft\\Office\\%SAFE_HOSTNAME%\\Addins</AddinRegistryKey>^";
                proj += "  </PropertyGroup>^";
                // These are Debug-only settings: the DEBUG and TRACE constants, output under
                // .\bin\Debug, and both PDB and MDB generation.
                proj += "  <PropertyGroup Condition=\" '$(Configuration)' == 'Debug' \">^";
                proj += "    <DefineConstants>DEBUG;TRACE;</DefineConstants>^";
                proj += "    <OutputPath>.\\bin\\Debug</OutputPath>^";
                proj += "    <GeneratePDB>True</GeneratePDB>^";
                proj += "    <GenerateMDB>True</GenerateMDB>^";
                proj += "  </PropertyGroup>^";
                // Release changes only the output folder and turns EnableAsserts off; it defines
                // no constants.
                proj += "  <PropertyGroup Condition=\" '$(Configuration)' == 'Release' \">^";
                proj += "    <OutputPath>.\\bin\\Release</OutputPath>^";
                proj += "    <EnableAsserts>False</EnableAsserts>^";
                proj += "  </PropertyGroup>^";
                // The Oxygene targets are imported before the item groups, while the Office tools
                // targets are imported after them, near the end of the file.
                proj += "  <Import Project=\"$(MSBuildExtensionsPath)\\RemObjects Software\\Oxygene\\RemObjects.Oxygene.targets\" />^";
                proj += "  <ItemGroup>^";
                // There are four framework references, each with a HintPath under $(Framework).
                // The list is identical in both branches.
                proj += "    <Reference Include=\"mscorlib\">^";
                proj += "      <HintPath>$(Framework)\\mscorlib.dll</HintPath>^";
                proj += "    </Reference>^";
                proj += "    <Reference Include=\"System\">^";
                proj += "      <HintPath>$(Framework)\\System.dll</HintPath>^";
                proj += "    </Reference>^";
                proj += "    <Reference Include=\"System.Data\">^";
                proj += "      <HintPath>$(Framework)\\System.Data.dll</HintPath>^";
                proj += "    </Reference>^";
                proj += "    <Reference Include=\"System.Xml\">^";
                proj += "      <HintPath>$(Framework)\\System.Xml.dll</HintPath>^";
                proj += "    </Reference>^";
                proj += "  </ItemGroup>^";
                proj += "  <ItemGroup>^";
                // All compile items are .pas files, and the resource and settings files name their
                // generators so their designer .pas files stay paired with them.
                proj += "    <Compile Include=\"Properties\\AssemblyInfo.pas\" />^";
                proj += "    <EmbeddedResource Include=\"Properties\\Resources.resx\">^";
                proj += "      <Generator>ResXFileCodeGenerator</Generator>^";
                proj += "    </EmbeddedResource>^";
                proj += "    <Compile Include=\"Properties\\Resources.Designer.pas\" />^";
                proj += "    <None Include=\"Properties\\Settings.settings\">^";
                proj += "      <Generator>SettingsSingleFileGenerator</Generator>^";
                proj += "    </None>^";
                proj += "    <Compile Include=\"Properties\\Settings.Designer.pas\" />^";
                proj += "    <Compile Include=\"ThisAddIn.pas\" >^";
                proj += "      <SubType>Code</SubType>^";
                proj += "    </Compile>^";
                // DependentUpon chains the ThisAddIn files: Designer.xml sits under ThisAddIn.pas,
                // and Designer.pas sits under Designer.xml.
                proj += "    <None Include=\"ThisAddIn.Designer.xml\">^";
                proj += "      <DependentUpon>ThisAddIn.pas</DependentUpon>^";
                proj += "    </None>^";
                proj += "    <Compile Include=\"ThisAddIn.Designer.pas\">^";
                proj += "      <DependentUpon>ThisAddIn.Designer.xml</DependentUpon>^";
                proj += "    </Compile>^";
                // The version-11 project lists only the .snk key file; the newer branch adds a
                // .pfx file beside it.
                proj += "    <None Include=\"%PROJECTNAME%.snk\" />^";
                proj += "  </ItemGroup>^";
                // This is the Office2003 targets file; the newer branch imports Office2007 targets
                // from the same v9.0 OfficeTools folder.
                proj += "<Import Project=\"$(MSBuildExtensionsPath)\\Microsoft\\VisualStudio\\v9.0\\OfficeTools\\Microsoft.VisualStudio.Tools.Office.Office2003.targets\" />^";
                proj += "<ProjectExtensions>^";
                proj += "  <VisualStudio>^";
                // The FlavorProperties GUID is the same literal in both branches.
                // ProjectProperties fixes Language to pas and VstxVersion to 3.0.
                proj += "    <FlavorProperties GUID=\"{BAA0C2D2-18E2-41B9-852F-F413020CAA33}\">^";
                // OfficeVersion appends .0 to %SAFE_OFFICE_VERSION%, so a token value of 11 reads
                // 11.0.
                proj += "      <ProjectProperties HostName=\"%SAFE_HOSTNAME%\" HostPackage=\"%SAFE_HOSTPACKAGE%\" OfficeVersion=\"%SAFE_OFFICE_VERSION%.0\" VstxVersion=\"3.0\" ApplicationType=\"%SAFE_HOSTNAME%\" Language=\"pas\" TemplatesPath=\"\" DebugInfoExeName=\"%SAFE_DEBUGINFO%\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\" />^";
                proj += "      <Host Name=\"%SAFE_HOSTNAME%\" GeneratedCodeNamespace=\"%SAFE_NAMESPACE%\" IconIndex=\"0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">^";
                // The Code, Blueprint and GeneratedCode attributes name the same three ThisAddIn
                // files as the item group above, so renaming one of them means changing both
                // places.
                proj += "        <HostItem Name=\"ThisAddIn\" Code=\"ThisAddIn.pas\" CanonicalName=\"ThisAddIn\" CanActivate=\"false\" IconIndex=\"1\" Blueprint=\"ThisAddIn.Designer.xml\" GeneratedCode=\"ThisAddIn.Designer.pas\" />^";
                proj += "      </Host>^";
                proj += "      <ProjectClient xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">^";
                // ErrorProduct and ErrorPIA insert %SAFE_APPTYPE% into fixed English text that is
                // the same in both branches. This fragment has a space before its caret.
                proj += "        <VSTO_CompatibleProducts ErrorProduct=\"This project requires Microsoft Office %SAFE_APPTYPE% 2007 and the registered primary interop assemblies, but these are not installed.\" ErrorPIA=\"This project references the primary interop assembly for Microsoft Office %SAFE_APPTYPE% 2007, but this primary interop assembly is not installed.\"> ^";
                // The version-11 Product Code is a fixed literal, and only Feature and PIAFeature
                // take tokens; the newer branch builds its code around %SAFE_OFFICE_VERSION%
                // instead.
                proj += "          <Product Code=\"{XXXXXXXX-6000-11D3-8CFE-0150048383C9}\" Feature=\"%SAFE_FEATURE%\" PIAFeature=\"%SAFE_PIAFEATURE%\" />^";
                proj += "        </VSTO_CompatibleProducts>^";
                proj += "      </ProjectClient>^";
                proj += "    </FlavorProperties>^";
                proj += "  </VisualStudio>^";
                proj += "</ProjectExtensions>^";
                // The closing Project tag also ends with a caret, so the returned text ends in
                // one.
                proj += "</Project>^";
            }
            else
            {
                // The newer-version first property group repeats the version-11 group line for
                // line and then adds the bootstrapper and signing properties.
                proj += "<Project DefaultTargets=\"Build\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\" ToolsVersion=\"3.5\">^";
                proj += "  <PropertyGroup>^";
                proj += "    <RootNamespace>%PROJECTNAME%</RootNamespace>^";
                proj += "    <OutputType>library</OutputType>^";
                proj += "    <AssemblyName>%PROJECTNAME%</AssemblyName>^";
                proj += "    <TargetFrameworkVersion>v%FRAMEWORK_VERSION%</TargetFrameworkVersion>^";
                proj += "    <AllowGlobals>False</AllowGlobals>^";
                proj += "    <AllowLegacyOutParams>False</AllowLegacyOutParams>^";
                proj += "    <AllowLegacyCreate>False</AllowLegacyCreate>^";
                proj += "    <Configuration Condition=\"'$(Configuration)' == ''\">Debug</Configuration>^";
                // Bootstrapper components come from HomeSite, and each of the three
                // BootstrapperPackage items below sets Install to true.
                proj += "    <BootstrapperEnabled>true</BootstrapperEnabled>^";
                proj += "    <BootstrapperComponentsLocation>HomeSite</BootstrapperComponentsLocation>^";
                // SignManifests is true, and signing is described by the %SAFE_THUMBPRINT% token
                // and the %PROJECTNAME%.pfx file. That .pfx file also appears as a None item
                // further down.
                proj += "    <ManifestCertificateThumbprint>%SAFE_THUMBPRINT%</ManifestCertificateThumbprint>^";
                proj += "    <ManifestKeyFile>%PROJECTNAME%.pfx</ManifestKeyFile>^";
                proj += "    <SignManifests>true</SignManifests>^";
                proj += "  </PropertyGroup>^";
                proj += "  <ItemGroup>^";
                // The packages are .NET Framework 3.5, the Office tools runtime 3.0 and Windows
                // Installer 3.1. Each is hidden from the project tree, whether Visible is spelled
                // False or false.
                proj += "    <BootstrapperPackage Include=\"Microsoft.Net.Framework.3.5\">^";
                proj += "      <Visible>False</Visible>^";
                proj += "      <ProductName>.NET Framework 3.5</ProductName>^";
                proj += "      <Install>true</Install>^";
                proj += "    </BootstrapperPackage>^";
                proj += "    <BootstrapperPackage Include=\"Microsoft.VSTORuntime.3.0\">^";
                proj += "      <Visible>false</Visible>^";
                proj += "      <ProductName>Microsoft Visual Studio Tools for Office Runtime 3.0</ProductName>^";
                proj += "      <Install>true</Install>^";
                proj += "    </BootstrapperPackage>^";
                proj += "    <BootstrapperPackage Include=\"Microsoft.Windows.Installer.3.1\">^";
                proj += "      <Visible>False</Visible>^";
                proj += "      <ProductName>Windows Installer 3.1</ProductName>^";
                proj += "      <Install>true</Install>^";
                proj += "    </BootstrapperPackage>^";
                proj += "  </ItemGroup>^";
                proj += "  <PropertyGroup>^";
                // OfficeApplication appears only in this branch, where the version-11 branch has
                // the registry hive and key group.
                proj += "    <OfficeApplication>%SAFE_APPTYPE%</OfficeApplication>^";
                proj += "  </PropertyGroup>^";
                // The Debug and Release groups, the Oxygene import and the four references that
                // follow match the version-11 branch line for line.
                proj += "  <PropertyGroup Condition=\" '$(Configuration)' == 'Debug' \">^";
                proj += "    <DefineConstants>DEBUG;TRACE;</DefineConstants>^";
                proj += "    <OutputPath>.\\bin\\Debug</OutputPath>^";
                proj += "    <GeneratePDB>True</GeneratePDB>^";
                proj += "    <GenerateMDB>True</GenerateMDB>^";
                proj += "  </PropertyGroup>^";
                proj += "  <PropertyGroup Condition=\" '$(Configuration)' == 'Release' \">^";
                proj += "    <OutputPath>.\\bin\\Release</OutputPath>^";
                proj += "    <EnableAsserts>False</EnableAsserts>^";
                proj += "  </PropertyGroup>^";
                proj += "  <Import Project=\"$(MSBuildExtensionsPath)\\RemObjects Software\\Oxygene\\RemObjects.Oxygene.targets\" />^";
                proj += "  <ItemGroup>^";
                proj += "    <Reference Include=\"mscorlib\">^";
                proj += "      <HintPath>$(Framework)\\mscorlib.dll</HintPath>^";
                proj += "    </Reference>^";
                proj += "    <Reference Include=\"System\">^";
                proj += "      <HintPath>$(Framework)\\System.dll</HintPath>^";
                proj += "    </Reference>^";
                proj += "    <Reference Include=\"System.Data\">^";
                proj += "      <HintPath>$(Framework)\\System.Data.dll</HintPath>^";
                proj += "    </Reference>^";
                proj += "    <Reference Include=\"System.Xml\">^";
                proj += "      <HintPath>$(Framework)\\System.Xml.dll</HintPath>^";
                proj += "    </Reference>^";
                proj += "  </ItemGroup>^";
                proj += "  <ItemGroup>^";
                // This item group repeats the version-11 one up to the ThisAddIn files, and then
                // differs only by the extra .pfx item and the optional ribbon items.
                proj += "    <Compile Include=\"Properties\\AssemblyInfo.pas\" />^";
                proj += "    <EmbeddedResource Include=\"Properties\\Resources.resx\">^";
                proj += "      <Generator>ResXFileCodeGenerator</Generator>^";
                proj += "    </EmbeddedResource>^";
                proj += "    <Compile Include=\"Properties\\Resources.Designer.pas\" />^";
                proj += "    <None Include=\"Properties\\Settings.settings\">^";
                proj += "      <Generator>SettingsSingleFileGenerator</Generator>^";
                proj += "    </None>^";
                proj += "    <Compile Include=\"Properties\\Settings.Designer.pas\" />^";
                proj += "    <Compile Include=\"ThisAddIn.pas\" >^";
                proj += "      <SubType>Code</SubType>^";
                proj += "    </Compile>^";
                proj += "    <None Include=\"ThisAddIn.Designer.xml\">^";
                proj += "      <DependentUpon>ThisAddIn.pas</DependentUpon>^";
                proj += "    </None>^";
                proj += "    <Compile Include=\"ThisAddIn.Designer.pas\">^";
                proj += "      <DependentUpon>ThisAddIn.Designer.xml</DependentUpon>^";
                proj += "    </Compile>^";
                // This is the key file named by ManifestKeyFile above.
                proj += "    <None Include=\"%PROJECTNAME%.pfx\" />^";
                proj += "    <None Include=\"%PROJECTNAME%.snk\" />^";
                // The ribbon items are appended only here, inside the same ItemGroup, so
                // ribbonSupport has no effect when officeVersion is "11".
                if (ribbonSupport)
                {
                    // Both ribbon files are Component subtypes with the same DesignableClassName,
                    // %SAFE_NAMESPACE%.MyRibbon, so they name one class split across two files.
                    proj += "    <Compile Include=\"MyRibbon.pas\">^";
                    proj += "      <Subtype>Component</Subtype>^";
                    proj += "      <DesignableClassName>%SAFE_NAMESPACE%.MyRibbon</DesignableClassName>^";
                    proj += "    </Compile>^";
                    proj += "    <Compile Include=\"MyRibbon.Designer.pas\">^";
                    proj += "      <Subtype>Component</Subtype>^";
                    proj += "      <DesignableClassName>%SAFE_NAMESPACE%.MyRibbon</DesignableClassName>^";
                    proj += "    </Compile>^";
                }
                // This closes the item group whether or not the ribbon items were appended.
                proj += "  </ItemGroup>^";
                // Office2007 targets replace the Office2003 ones here, and the import sits after
                // the item groups, as it does in the version-11 branch.
                proj += "<Import Project=\"$(MSBuildExtensionsPath)\\Microsoft\\VisualStudio\\v9.0\\OfficeTools\\Microsoft.VisualStudio.Tools.Office.Office2007.targets\" />^";
                proj += "<ProjectExtensions>^";
                proj += "  <VisualStudio>^";
                proj += "    <FlavorProperties GUID=\"{BAA0C2D2-18E2-41B9-852F-F413020CAA33}\">^";
                // This ProjectProperties adds AddItemTemplatesGuid from %SAFE_ITEMTEMPLATES%,
                // which the version-11 ProjectProperties lacks.
                proj += "      <ProjectProperties HostName=\"%SAFE_HOSTNAME%\" HostPackage=\"%SAFE_HOSTPACKAGE%\" OfficeVersion=\"%SAFE_OFFICE_VERSION%.0\" VstxVersion=\"3.0\" ApplicationType=\"%SAFE_HOSTNAME%\" Language=\"pas\" TemplatesPath=\"\" DebugInfoExeName=\"%SAFE_DEBUGINFO%\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\" AddItemTemplatesGuid=\"%SAFE_ITEMTEMPLATES%\" />^";
                proj += "      <Host Name=\"%SAFE_HOSTNAME%\" GeneratedCodeNamespace=\"%SAFE_NAMESPACE%\" IconIndex=\"0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">^";
                proj += "        <HostItem Name=\"ThisAddIn\" Code=\"ThisAddIn.pas\" CanonicalName=\"ThisAddIn\" CanActivate=\"false\" IconIndex=\"1\" Blueprint=\"ThisAddIn.Designer.xml\" GeneratedCode=\"ThisAddIn.Designer.pas\" />^";
                proj += "      </Host>^";
                proj += "      <ProjectClient xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">^";
                proj += "        <VSTO_CompatibleProducts ErrorProduct=\"This project requires Microsoft Office %SAFE_APPTYPE% 2007 and the registered primary interop assemblies, but these are not installed.\" ErrorPIA=\"This project references the primary interop assembly for Microsoft Office %SAFE_APPTYPE% 2007, but this primary interop assembly is not installed.\"> ^";
                // The Product Code embeds %SAFE_OFFICE_VERSION% inside a fixed pattern, so it
                // varies with that token, unlike the constant code in the version-11 branch.
                proj += "          <Product Code=\"{XX%SAFE_OFFICE_VERSION%XXXX-XXXX-XXXX-X000-X000000FF1CE}\" Feature=\"%SAFE_FEATURE%\" PIAFeature=\"%SAFE_PIAFEATURE%\" />^";
                proj += "        </VSTO_CompatibleProducts>^";
                proj += "      </ProjectClient>^";
                proj += "    </FlavorProperties>^";
                proj += "  </VisualStudio>^";
                proj += "</ProjectExtensions>^";
                proj += "</Project>^";
            }
            // Returns the whole project text with every token and caret intact. The two branches
            // share no code, so a change to a line they have in common must be made in both.
            return proj;
        }
    }
}
