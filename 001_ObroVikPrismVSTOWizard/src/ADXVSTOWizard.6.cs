/*
 * Renders a Visual Basic item from a template string fetched from a COM TemplateGenerator, and
 * tidies the add-in's setup project. RenderTemplateVB reads the project's default namespace and,
 * through GetExtension, its Office application type, target item, product GUID and Office version,
 * then fills placeholders by template name. For a module it hands these to RenderModuleVB, which
 * picks the base class, interop alias and application class, and may add a ComVisible attribute
 * and the ribbon code from GetRibbonSupportCode. The text is split into lines on '^' only after
 * every insertion. The module's connection code is added after the file is written;
 * ModifySetupProject edits deployment items through the solution's setup project.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EnvDTE;

namespace ObroVik.Prism.VSTO.Wizard
{
	public partial class ADXVSTOWizard : IDTWizard, IWin32Window
	{
		/// <summary>
		/// The Visual Basic counterpart of RenderTemplateCSharp. The template's lines end in '^', as
		/// VB code uses the single quote itself. The module's connection code is inserted once, after
		/// the file is written.
		/// </summary>
		private string RenderTemplateVB(int template, string templateName, string newItemName, string destdir, string projectName, bool shimed, string sdkRoot, string vsVersion)
		{
			// Declared outside the try so the finally block can release the generator on every
			// path, including a failed activation.
			object templateGenerator = null;
			try
			{
				// A null type means the ProgID has no class; the thrown Exception goes to the
				// general catch, which shows the error dialog, and an empty path is returned.
				Type type = NativeMethods.GetTypeFromProgID("ADXVSTOUtils_DelphiPrism.TemplateGenerator");
				if (type == null)
					throw new Exception("Class TemplateGenerator is not registered.");

				templateGenerator = Activator.CreateInstance(type);
				// The result of IsRegistered is read late-bound; a value of 2 stops rendering with
				// the not-activated error.
				if (Convert.ToInt32(templateGenerator.GetType().InvokeMember("IsRegistered",
						BindingFlags.InvokeMethod, null, templateGenerator, null)) == 2)
					throw new Exception("ObroVik library is not activated!");

				// Falls back to the project name when no property is named DefaultNamespace;
				// EnvDTE property collections are indexed from 1, hence 1 to Count inclusive.
				string rootNamespace = projectName;
				for (int i = 1; i <= projectItems.ContainingProject.Properties.Count; i++)
				{
					if (NativeMethods.CompareOBDELIXStrings(projectItems.ContainingProject.Properties.Item(i).Name, "DefaultNamespace"))
					{
						rootNamespace = (string)projectItems.ContainingProject.Properties.Item(i).Value;
						break;
					}
				}
				// For example "OptionsPage.vb" gives the class name "OptionsPage".
				string tplClassName = Path.GetFileNameWithoutExtension(newItemName);

				string fileName_ = string.Empty;
				string category = string.Empty;
				string targetItemName = string.Empty;
				string targetProject = string.Empty;
				string fVersion = string.Empty;
				// GetExtension fills five values from the project path; RenderModuleVB receives
				// fileName_ as the application type, targetItemName as the canonical name,
				// targetProject as the product GUID and fVersion as the Office version.
				if (!GetExtension(projectItems.ContainingProject.FullName, ref fileName_, ref category, ref targetItemName, ref targetProject, ref fVersion))
					throw new OBDELIXUnknownAppTypeException("Unknown application type.");

				string text = Convert.ToString(templateGenerator.GetType().InvokeMember("GetTemplate",
					BindingFlags.InvokeMethod, null, templateGenerator, new object[1] { template }));
				text = text.Replace("%SAFE_NAMESPACE_NAME%", rootNamespace);
				// Template names not listed here get only the namespace substitution.
				switch (templateName)
				{
					case "WIZARD_NAME = ADXMODULEWIZ":
						// %SAFE_CLASS% is filled first; RenderModuleVB fills the remaining module
						// placeholders and may append ribbon code.
						text = RenderModuleVB(text.Replace("%SAFE_CLASS%", tplClassName), fileName_, targetItemName, targetProject, fVersion, vsVersion, tplClassName);
						break;
					case "WIZARD_NAME = OUTLOOKOPTIONSPAGEWIZ":
					case "WIZARD_NAME = OUTLOOKITEMSEVENTSWIZ":
					case "WIZARD_NAME = OUTLOOKFOLDERSEVENTSWIZ":
					case "WIZARD_NAME = OUTLOOKITEMEVENTSWIZ":
						text = text.Replace("%SAFE_CLASS_NAME%", tplClassName);
						// Each rendered item gets a fresh upper-case GUID.
						text = text.Replace("%SAFE_GUID%", NativeMethods.ToUpperOBDELIXString(Guid.NewGuid().ToString()));
						// For example project "MyAddin" and class "OptionsPage" give the ProgID
						// "MyAddin.OptionsPage".
						text = text.Replace("%SAFE_PROGID%", projectName + "." + tplClassName);
						// Other application types pass without changes, except the document types
						// DOC, DOT, XLS and XLT, which are rejected.
						if (NativeMethods.CompareOBDELIXStrings(fileName_, "outlook"))
						{
							// Only the options page needs the project to be visible to COM.
							if (NativeMethods.CompareOBDELIXStrings(templateName, "WIZARD_NAME = OUTLOOKOPTIONSPAGEWIZ"))
							{
								for (int i = 1; i <= projectItems.ContainingProject.Properties.Count; i++)
								{
									if (NativeMethods.CompareOBDELIXStrings(projectItems.ContainingProject.Properties.Item(i).Name, "ComVisible"))
									{
										projectItems.ContainingProject.Properties.Item(i).Value = true;
										break;
									}
								}
							}
						}
						else if (IsDocumentProject(fileName_))
							throw new OBDELIXUnknownAppTypeException("Unsupported project type.");
						break;
					case "WIZARD_NAME = ADXCLICKONCEMODULEWIZ":
						text = text.Replace("%SAFE_CLASS%", tplClassName);
						break;
				}

				string fileName = Path.Combine(destdir, newItemName);
				// Splitting happens last, so text inserted with '^' line ends (the ComVisible
				// attribute and the ribbon code) also becomes separate lines.
				WriteStrings(fileName, text.Split('^'));
				// The connection code is added only for the module template, and only once the
				// file exists.
				if (NativeMethods.CompareOBDELIXStrings(templateName, "WIZARD_NAME = ADXMODULEWIZ"))
					AddConnectionCode(OBDELIXProjectLang.VB, category, tplClassName, targetItemName);
				return fileName;
			}
			catch (OBDELIXUnknownAppTypeException excSrc)
			{
				// An unsupported project is a warning rather than an error dialog; control falls
				// through to the empty return.
				MessageBox.Show(excSrc.Message, excSrc.Source, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			catch (Exception exc)
			{
				NativeMethods.DoError(this, exc);
			}
			finally
			{
				if (templateGenerator != null)
					NativeMethods.ReleaseComObject(templateGenerator);
			}
			// Every caught failure ends here, so callers get an empty path instead of an
			// exception.
			return string.Empty;
		}

		/// <summary>
		/// Case-insensitive whole-string matches against the four document application types.
		/// </summary>
		private static bool IsDocumentProject(string appType)
		{
			return NativeMethods.CompareOBDELIXStrings(appType, "DOC") || NativeMethods.CompareOBDELIXStrings(appType, "DOT") ||
				NativeMethods.CompareOBDELIXStrings(appType, "XLS") || NativeMethods.CompareOBDELIXStrings(appType, "XLT");
		}

		/// <summary>
		/// Fills the module template for the project's Office application, as RenderTemplateCSharp
		/// does for C#: the base class, the interop import, the application class and property, and
		/// for add-ins and Office 2007 documents COM visibility and the ribbon code.
		/// </summary>
		private string RenderModuleVB(string text, string appType, string canonicalName, string productGuid, string officeVersion, string vsVersion, string className)
		{
			string host;
			string baseClass;
			string appClass;
			// Add-in projects keep ThisAddIn as the ribbon host class; only document projects
			// change it, and only Visio and InfoPath or an Outlook name containing "application"
			// switch the ribbon off.
			string hostClass = "ThisAddIn";
			bool ribbon = true;
			if (NativeMethods.CompareOBDELIXStrings(appType, "outlook"))
			{
				host = "Outlook";
				appClass = "Outlook._Application";
				// An Outlook canonical name containing "application" selects OBDELIXOutlookModule
				// without ribbon code; any other name selects OBDELIXOutlookAddin with it.
				ribbon = NativeMethods.IndexOfOBDELIXString(canonicalName, "application") == -1;
				baseClass = ribbon ? "OBDELIXOutlookAddin" : "OBDELIXOutlookModule";
			}
			else if (NativeMethods.CompareOBDELIXStrings(appType, "excel") || NativeMethods.CompareOBDELIXStrings(appType, "word") ||
				NativeMethods.CompareOBDELIXStrings(appType, "PowerPoint"))
			{
				// Capitalizes the first letter: "excel" gives host "Excel", base class
				// "OBDELIXExcelAddin" and application class "Excel._Application".
				host = appType.Substring(0, 1).ToUpper() + appType.Substring(1);
				baseClass = "OBDELIX" + host + "Addin";
				appClass = host + "._Application";
			}
			else if (IsDocumentProject(appType))
			{
				// Document projects are refused when the Visual Studio version is "8.0".
				if (NativeMethods.CompareOBDELIXStrings(vsVersion, "8.0"))
					throw new OBDELIXUnknownAppTypeException("Unsupported project type.");
				// "DOC" and "DOT" start with "DO" and map to Word and ThisDocument; "XLS" and
				// "XLT" map to Excel and ThisWorkbook.
				bool word = NativeMethods.IndexOfOBDELIXString(appType, "DO") == 0;
				host = word ? "Word" : "Excel";
				hostClass = word ? "ThisDocument" : "ThisWorkbook";
				baseClass = "OBDELIX" + host + "Module";
				appClass = host + "._Application";
				// Ribbon code only when an Office version is known and is not "11.0"; for example
				// "12.0" gets it, "" does not.
				ribbon = !string.IsNullOrEmpty(officeVersion) && !NativeMethods.CompareOBDELIXStrings(officeVersion, "11.0");
				// Document projects get the attribute here unconditionally, so the ribbon branch
				// skips them to avoid inserting it twice.
				text = InsertComVisibleVB(text);
			}
			else if (NativeMethods.CompareOBDELIXStrings(appType, "Visio") || NativeMethods.CompareOBDELIXStrings(appType, "InfoPath"))
			{
				host = NativeMethods.CompareOBDELIXStrings(appType, "Visio") ? "Visio" : "InfoPath";
				baseClass = "OBDELIX" + host + "Addin";
				appClass = host == "Visio" ? "Visio.Application" : "InfoPath._Application3";
				ribbon = false;
			}
			else
				throw new OBDELIXUnknownAppTypeException("Unknown application type.");

			if (ribbon)
			{
				if (!IsDocumentProject(appType))
					text = InsertComVisibleVB(text);
				// ThisAddIn is renamed to the host class, so document projects extend ThisDocument
				// or ThisWorkbook.
				string ribbonCode = GetRibbonSupportCode(OBDELIXProjectLang.VB, className).Replace("ThisAddIn", hostClass);
				if (!IsRibbonSupported(productGuid))
					ribbonCode = ribbonCode.Replace("Office.IRibbonExtensibility", "ObroVik.VSTO.IRibbonExtensibility");
				// Appended after the module class; its leading '^' starts the partial class on a
				// new line.
				text += ribbonCode;
			}
			text = text.Replace("%SAFE_BASECLASS%", baseClass);
			// For Excel this gives "Excel = Microsoft.Office.Interop.Excel", and the property
			// below becomes "ExcelApp".
			text = text.Replace("%SAFE_PIA%", host + " = Microsoft.Office.Interop." + host);
			text = text.Replace("%SAFE_APPCLASS%", appClass);
			return text.Replace("%SAFE_PROPERTY%", host + "App");
		}

		private static string InsertComVisibleVB(string text)
		{
			int index = NativeMethods.IndexOfOBDELIXString(text, "Public Class");
			// Inserts only when "Public Class" occurs after the very start; a match at 0 or no
			// match (-1) leaves the text as it was.
			return index > 0 ? text.Insert(index, "<ComVisible(True)> _^") : text;
		}

		/// <summary>
		/// The code that hands the add-in module to Office as the ribbon of ThisAddIn. Callers
		/// rename ThisAddIn for document projects, and replace Office.IRibbonExtensibility with
		/// ObroVik.VSTO.IRibbonExtensibility where Office has no ribbon.
		/// </summary>
		private string GetRibbonSupportCode(OBDELIXProjectLang lang, string className)
		{
			// Lines end in '^' for the VB writer; any other language gets the C# text with CRLF
			// line ends.
			if (lang == OBDELIXProjectLang.VB)
				return "^Partial Public Class ThisAddIn^" +
					"    Protected Overrides Function RequestService(ByVal serviceGuid As Guid) As Object^" +
					"        If serviceGuid = GetType(Office.IRibbonExtensibility).GUID Then^" +
					"            Return " + className + ".CurrentInstance^" +
					"        End If^" +
					"        Return MyBase.RequestService(serviceGuid)^" +
					"    End Function^" +
					"End Class^";
			return "\r\n\tpublic partial class ThisAddIn\r\n\t{\r\n" +
				"\t\tprotected override object RequestService(Guid serviceGuid)\r\n\t\t{\r\n" +
				"\t\t\tif (serviceGuid == typeof(Office.IRibbonExtensibility).GUID)\r\n" +
				"\t\t\t\treturn " + className + ".CurrentInstance;\r\n" +
				"\t\t\treturn base.RequestService(serviceGuid);\r\n\t\t}\r\n\t}\r\n";
		}

		/// <summary>
		/// After an item is added, the add-in's setup project (named projectName + "Setup", as
		/// NewProject names it) gets the tidy NewProject gives a new one: dependencies are excluded,
		/// files are not registered, and the ObroVik.VSTO.dll entry is removed.
		/// </summary>
		private void ModifySetupProject(string projectName, Project project)
		{
			try
			{
				// The project's Kind is compared with a fixed GUID; a null project counts as
				// false.
				bool chrome = project != null && NativeMethods.CompareOBDELIXStrings(project.Kind, "{656346D9-4656-40DA-A068-22D5425D4639}");
				Projects projects = application.Solution.Projects;
				for (int i = 1; i <= projects.Count; i++)
				{
					DeployPluginsLib80.IVsdDeployable deployable = projects.Item(i).Object as DeployPluginsLib80.IVsdDeployable;
					// Only projects that expose IVsdDeployable and are named projectName + "Setup"
					// are changed.
					if (deployable == null || !NativeMethods.CompareOBDELIXStrings(projects.Item(i).Name, projectName + "Setup"))
						continue;
					DeployPluginsLib80.IVsdFilePlugIn pluginFile = deployable.PlugIns.Item("File") as DeployPluginsLib80.IVsdFilePlugIn;
					// Holds the entry to remove; if several match, only the last one found is
					// removed.
					object fileHook = null;
					foreach (object item in pluginFile.Items)
					{
						DeployPluginsLib80.IVsdAssembly assemblyFile = item as DeployPluginsLib80.IVsdAssembly;
						DeployPluginsLib80.IVsdFile file = item as DeployPluginsLib80.IVsdFile;
						if (assemblyFile != null && NativeMethods.CompareOBDELIXStrings(assemblyFile.DisplayName, "OBROVIK.VSTO.DLL"))
						{
							// The ObroVik.VSTO.dll entry is removed when the flag set from
							// project.Kind is true or the entry is not a dependency; other
							// assemblies are excluded exactly when they are dependencies.
							if (chrome || !assemblyFile.IsDependency)
								fileHook = assemblyFile;
						}
						else if (assemblyFile != null)
							assemblyFile.Exclude = assemblyFile.IsDependency;
						else if (file != null)
						{
							file.Exclude = file.IsDependency;
							// Plain files are likewise excluded when they are dependencies, and
							// none of them is registered at install.
							file.Register = DeployPluginsLib80.vsdRegisterFile.vsdrfDoNotRegister;
						}
					}
					// Removal happens after the loop, not while Items is being enumerated.
					if (fileHook != null)
						pluginFile.Items.RemoveObject(fileHook);
				}
			}
			catch (Exception exc)
			{
				// Changes made before a failure stay in place; the error is only reported.
				NativeMethods.DoError(this, exc);
			}
		}
	}
}
