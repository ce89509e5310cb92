/*
 * Generates source for Office add-in projects through the Visual Studio automation model (EnvDTE).
 * Template text comes from a COM template generator created by ProgID. It is split into lines, its
 * %SAFE_...% placeholders are replaced according to the wizard name and the host found for the
 * containing project, and the result is written to the destination folder. For the module wizard,
 * the C# path also edits the host's entry class, inserting Initialize and Finalize calls into its
 * Startup and Shutdown handlers; this requires the project to already hold that class in one of
 * its items. Project access goes through the class's projectItems field and IDE commands through
 * its application field, while smaller helpers read the registry, save all files and compute a
 * project's output path.
 */
using System;
using System.Reflection;
using EnvDTE;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using System.Windows.Forms;

namespace ObroVik.Prism.VSTO.Wizard
{
	public partial class ADXVSTOWizard : IDTWizard, IWin32Window
	{
		/// <summary>
		/// Finds the host's entry class, such as ThisAddIn, ThisWorkbook or ThisDocument, among the
		/// project's items. It then inserts a call to the module's Initialize at the top of the
		/// &lt;classPro&gt;_Startup body and a call to Finalize at the top of the
		/// &lt;classPro&gt;_Shutdown body. It throws when the item or the class is missing. When
		/// neither handler exists, nothing is inserted and no error is raised.
		/// </summary>
		private void AddConnectionCode(OBDELIXProjectLang lang, string host, string moduleName, string canonicalName)
		{
			string itemName = string.Empty;
			string classPro = string.Empty;

			// Outlook chooses the class by canonical name. For example, a canonicalName containing
			// "Application" yields classPro ThisApplication and item ThisApplication.cs in C#, or
			// ThisApplication.vb in VB; any other name yields ThisAddIn. A language outside the
			// two cases leaves itemName unset.
			if (NativeMethods.CompareOBDELIXStrings(host, "Outlook"))
			{
				switch (lang)
				{
					case OBDELIXProjectLang.CSharp:
						if (NativeMethods.IndexOfOBDELIXString(canonicalName, "Application") != -1)
						{
							classPro = "ThisApplication";
							itemName = "ThisApplication.cs";
						}
						else
						{
							classPro = "ThisAddIn";
							itemName = "ThisAddIn.cs";
						}
						break;
					case OBDELIXProjectLang.VB:
						if (NativeMethods.IndexOfOBDELIXString(canonicalName, "Application") != -1)
						{
							classPro = "ThisApplication";
							itemName = "ThisApplication.vb";
						}
						else
						{
							classPro = "ThisAddIn";
							itemName = "ThisAddIn.vb";
						}
						break;
				}
			}
			else	
				if (NativeMethods.CompareOBDELIXStrings(host, "Excel Document"))
				{
					// Document-level Excel hosts always use the workbook class; only the file
					// extension depends on the language.
					classPro = "ThisWorkbook";
					switch (lang)
					{
						case OBDELIXProjectLang.CSharp:
							itemName = "ThisWorkbook.cs";
							break;
						case OBDELIXProjectLang.VB:
							itemName = "ThisWorkbook.vb";
							break;
					}
				}
			else	
				if (NativeMethods.CompareOBDELIXStrings(host, "Word Document"))
				{
					// Document-level Word hosts use the document class in the same way, with the
					// extension chosen by language.
					classPro = "ThisDocument";
					switch (lang)
					{
						case OBDELIXProjectLang.CSharp:
							itemName = "ThisDocument.cs";
							break;
						case OBDELIXProjectLang.VB:
							itemName = "ThisDocument.vb";
							break;
					}
				}
			else
			{
				// The application-level hosts listed here share the ThisAddIn class. A host that
				// matches no branch leaves classPro and itemName at their initial values.
				if (NativeMethods.CompareOBDELIXStrings(host, "PowerPoint") ||
					NativeMethods.CompareOBDELIXStrings(host, "Visio") ||
					NativeMethods.CompareOBDELIXStrings(host, "Excel") ||
					NativeMethods.CompareOBDELIXStrings(host, "Word") ||
					NativeMethods.CompareOBDELIXStrings(host, "InfoPath"))
				{
					classPro = "ThisAddIn";
					switch (lang)
					{
						case OBDELIXProjectLang.CSharp:
							itemName = "ThisAddIn.cs";
							break;
						case OBDELIXProjectLang.VB:
							itemName = "ThisAddIn.vb";
							break;
					}
				}	
			}
				
			ProjectItem item = null;

			// Searches the top-level project items and one level of their children, using 1-based
			// DTE indexes. A match among the children sets i past Count, so the outer loop ends
			// along with the inner break. For example, ThisAddIn.cs placed under a folder item is
			// found at index j and the search stops there. Items nested deeper than one level are
			// not searched.
			for (int i=1; i<=projectItems.ContainingProject.ProjectItems.Count; i++)
			{
				ProjectItem pi = projectItems.ContainingProject.ProjectItems.Item(i);
				if (NativeMethods.CompareOBDELIXStrings(pi.Name, itemName))
				{
					item = pi;
					break;	
				}

				if(pi.ProjectItems.Count > 0)
					for(int j=1; j<=pi.ProjectItems.Count; j++)
					if (NativeMethods.CompareOBDELIXStrings(pi.ProjectItems.Item(j).Name, itemName))
						{
							item = pi.ProjectItems.Item(j);
							i = projectItems.ContainingProject.ProjectItems.Count + 1;
							break;	
				 	}
						
			}

			// Both lookup failures throw before any text is inserted. When the caller is
			// RenderTemplateCSharp, its generic catch reports the exception and no output file is
			// written, because writing happens after the part loop.
			if (item == null)
				throw new Exception("The '" + itemName + "' item doesn't exist in the project.");
			
 			// The item's FileCodeModel supplies the code elements. GetApplicationClass looks up
 			// the class by name, descending through namespaces.
 			CodeClass inOClass = GetApplicationClass(item.FileCodeModel.CodeElements, 
                                                    classPro) as CodeClass;

			if (inOClass == null)
				throw new Exception("The '" + classPro + "' class doesn't exist in the '"
                                                    + itemName + "' item.");

			TextPoint startTP = null;
			EditPoint editP = null;
			CodeElement codeE = null;
			CodeFunction codeF = null;

			// A single pass over the class members handles both handlers. Members that are not
			// functions, such as fields or properties, are skipped by the Kind check.
			for (int i=1; i<=inOClass.Members.Count;i++ )
			{
				codeE = inOClass.Members.Item(i);

				if (codeE.Kind == vsCMElement.vsCMElementFunction)
				{
					if (NativeMethods.CompareOBDELIXStrings(codeE.Name, classPro + "_Startup"))
					{
						codeF = codeE as CodeFunction;
						// Starting at the body start point places the inserted lines before any
						// existing statements. Each Insert advances the edit point, so the lines
						// land in order. SmartFormat then reindents the span between startTP and
						// the edit point.
						startTP = codeF.GetStartPoint(vsCMPart.vsCMPartBody);
						editP = startTP.CreateEditPoint();
						switch (lang)
						{
							case OBDELIXProjectLang.CSharp:
								editP.Insert("#region ObroVik for VSTO generated code;\r\n");
								// Example: moduleName AddinModule1 produces the line
								// AddinModule1.Initialize(this, typeof(AddinModule1)); between the
								// two region lines.
								editP.Insert(moduleName + ".Initialize(this, typeof(" + moduleName + "));\r\n");
								editP.Insert("#endregion;\r\n");
								break;
							
							case OBDELIXProjectLang.VB:
								editP.Insert("'ObroVik for VSTO generated code\r\n");
								// VB resolves the module type by name at run time. With project
								// MyAddin and module AddinModule1, the line reads
								// AddinModule1.Initialize(Me,
								// System.Type.GetType("MyAddin.AddinModule1")). The qualifier is
								// the project name, not the DefaultNamespace property used for the
								// template.
								editP.Insert(moduleName + 
								".Initialize(Me, System.Type.GetType(\"" +
                                projectItems.ContainingProject.Name + "." +
                                moduleName + 
								"\"))\r\n");
								break;
						}

						editP.SmartFormat(startTP);
					}
					else
						 if (NativeMethods.CompareOBDELIXStrings(codeE.Name, classPro + "_Shutdown"))
						{
							codeF = codeE as CodeFunction;
							startTP = codeF.GetStartPoint(vsCMPart.vsCMPartBody);
							editP = startTP.CreateEditPoint();
							switch (lang)
							{
								case OBDELIXProjectLang.CSharp:
									editP.Insert("#region ObroVik for VSTO generated code;\r\n");
									// Shutdown gets the matching Finalize call with the same
									// edit-point steps. The VB branch writes a comment line before
									// the call and no closing line.
									editP.Insert(moduleName + ".Finalize(this);\r\n");
									editP.Insert("#endregion;\r\n");
									break;
								
								case OBDELIXProjectLang.VB:
									editP.Insert("'ObroVik for VSTO generated code\r\n");
									editP.Insert(moduleName + ".Finalize(Me)\r\n");
									break;
							}

							editP.SmartFormat(startTP);
					}
				}
																			
			}
		}
		
		/// <summary>
		/// Depth-first search for a class named className. Classes at the given level and inside
		/// namespaces, recursively, are checked; classes nested inside other classes are not. The
		/// loop stops at the first match, so when two namespaces each hold ThisAddIn, the one in
		/// the earlier namespace is returned. Returns null when nothing matches, including for an
		/// empty collection.
		/// </summary>
		private CodeElement GetApplicationClass(CodeElements collection, string className)
		{
			int i = 0;
			CodeElement empty = null;
			CodeElement result = null;

			while (i < collection.Count && result == null)
			{
				// Incrementing before Item keeps the indexes 1-based, running from 1 to Count.
				i ++;
				empty = collection.Item(i);
				if (empty.Kind == vsCMElement.vsCMElementClass && 
					NativeMethods.CompareOBDELIXStrings(empty.Name, className))
					result = empty;
				else
					if (empty.Kind == vsCMElement.vsCMElementNamespace)
					result = GetApplicationClass(((CodeNamespace)empty).Members, 
                                                    className);
			}

			return result;
		}

		/// <summary>
		/// Returns true only when the helper reports "12" at position 3 and "000000FF1CE" at
		/// position 26 of the product identifier. Null or empty input returns false. A false result
		/// makes the template code swap Office.IRibbonExtensibility for
		/// ObroVik.VSTO.IRibbonExtensibility in the ribbon snippet.
		/// </summary>
		private bool IsRibbonSupported(string productGuid)
		{

			if (productGuid != null && productGuid != string.Empty)
			{
				if (
						NativeMethods.IndexOfOBDELIXString(productGuid, "12") == 3 && 
						NativeMethods.IndexOfOBDELIXString(productGuid, "000000FF1CE") == 26
					)
					return true;
			}

			return false;

		}

		/// <summary>
		/// Produces a new C# item file. It fetches template text from the COM template generator,
		/// splits it on apostrophes, fills placeholders by wizard name and host, and writes each
		/// part as one line to destdir\newItemName. It returns that path on success. On any caught
		/// exception, it reports the error and returns string.Empty.
		/// </summary>
		private string RenderTemplateCSharp(int template, string templateName, string newItemName, string destdir, string projectName, bool shimed, string sdkRoot, string vsVersion, object[] parameters)
		{
			FileStream outputFile = null;
			StreamWriter sw = null;
			object templateGenerator = null;

			try
			{
				// The generator is created late-bound from its ProgID and driven through
				// reflection. A missing registration ends the method through the generic catch
				// below.
				Type type = NativeMethods.GetTypeFromProgID("ADXVSTOUtils_DelphiPrism.TemplateGenerator");
				if (type == null)
					throw new Exception("Class TemplateGenerator is not registered.");

				templateGenerator = Activator.CreateInstance(type);
				// An IsRegistered result of 2 stops generation before any template is fetched. Any
				// other value lets generation continue.
				if (Convert.ToInt32(templateGenerator.GetType().InvokeMember("IsRegistered", 
						BindingFlags.InvokeMethod, null, templateGenerator, null)) == 2)
					throw new Exception("ObroVik library is not activated!");
					
				// The namespace defaults to the project name. It is replaced by the value of the
				// first project property named DefaultNamespace, if the project has one.
				string rootNamespace = projectName;

				for (int i=1; i<=projectItems.ContainingProject.Properties.Count; i++)
				{
					if (NativeMethods.CompareOBDELIXStrings(projectItems.ContainingProject.Properties.Item(i).Name, 
						"DefaultNamespace"))
						{
							rootNamespace = (string)projectItems.ContainingProject.Properties.Item(i).Value;
							break;
						}
				}

				// Example: newItemName AddinModule1.cs gives class name AddinModule1. That name
				// fills %SAFE_CLASS% and is passed to AddConnectionCode as the module name.
				string tplClassName = Path.GetFileNameWithoutExtension(newItemName);
				// The ribbon snippet is built once before the part loop and reassigned by the host
				// branches. Its renames therefore carry over to later parts.
				string tplRibbonSupport = GetRibbonSupportCode(OBDELIXProjectLang.CSharp, 
                                                                tplClassName);

				// Each apostrophe in the template text starts a new part, and each part becomes
				// one output line. For example, text a'b yields the lines a and b.
				string[] template1 = Convert.ToString(templateGenerator.GetType().
                            InvokeMember("GetTemplate", BindingFlags.InvokeMethod, 
                            null, templateGenerator, 
                            new object[1] {template})).Split(new char[1] {'\''});

				if (template1.Length > 0)
				{

					string fileName_ = string.Empty;
					string category = string.Empty;
					string targetItemName = string.Empty;
					string targetProject = string.Empty;
					string fVersion = string.Empty;
					
					for (int part = 0; part < template1.Length; part++)
					{
					// Replacement runs per part, so a placeholder split by an apostrophe would not
					// be matched. A wizard name that matches no case leaves the parts unchanged.
					switch (templateName)
					{
						// Module wizard. GetExtension fills, by reference, the values that choose
						// the host branch (fileName_), the host passed to AddConnectionCode
						// (category), its canonical name (targetItemName), the product identifier
						// tested for ribbon support (targetProject) and the version tested below
						// (fVersion). If GetExtension fails, control reaches the unknown
						// application type throw.
						case "WIZARD_NAME = ADXMODULEWIZ":
							template1[part] = template1[part].Replace(
									"%SAFE_NAMESPACE_NAME%", 
									rootNamespace);
							template1[part] = template1[part].Replace(
							"%SAFE_CLASS%", 
							tplClassName);
							if (GetExtension(projectItems.ContainingProject.FullName, 
								ref fileName_, ref category, ref targetItemName, 
								ref targetProject, ref fVersion))
							{
								// For Outlook, a target item containing "application" gets the
								// module base class with no attribute and no ribbon code. Any
								// other target gets the add-in base class together with both.
								if (NativeMethods.CompareOBDELIXStrings(fileName_, "outlook"))
								{
									if (NativeMethods.IndexOfOBDELIXString(targetItemName, "application") != -1)
									{
									template1[part] = template1[part].Replace(
                                                                "%SAFE_BASECLASS%", 
                                                                "OBDELIXOutlookModule");
									}
									else
									{
										int iIndx;
										// The COM-visibility attribute goes before the first
										// "public class". The > 0 test excludes position 0, so a
										// part that begins with the declaration is left unchanged.
										iIndx = NativeMethods.IndexOfOBDELIXString(template1[part], "public class");
										if (iIndx > 0)
											template1[part] = template1[part].Insert(iIndx, "[ComVisible(true)]\r\n\t");

										// When the target product is not ribbon-capable, the
										// snippet is rewritten to implement ObroVik's interface
										// instead of the Office one.
										if (!IsRibbonSupported(targetProject))
										{
											tplRibbonSupport = tplRibbonSupport.Replace(
												"Office.IRibbonExtensibility", 
												"ObroVik.VSTO.IRibbonExtensibility");
										}

										// The ribbon code is inserted just before the part's last
										// closing brace. A part whose last brace sits at position
										// 0 is not changed.
										iIndx = NativeMethods.LastIndexOfOBDELIXString(template1[part], "}");
										if (iIndx > 0)
											template1[part] = template1[part].Insert(iIndx, tplRibbonSupport);

										template1[part] = template1[part].Replace(
															"%SAFE_BASECLASS%", 
															"OBDELIXOutlookAddin");
									}
									
									// Both Outlook variants share the interop alias, the
									// application interface and the property name, so these three
									// replacements follow the base class choice.
									template1[part] = template1[part].Replace(
											"%SAFE_PIA%", 
											"Outlook = Microsoft.Office.Interop.Outlook");
									template1[part] = template1[part].Replace(
                                                                    "%SAFE_APPCLASS%", 
                                                                    "Outlook._Application");
									template1[part] = template1[part].Replace(
										"%SAFE_PROPERTY%", 
										"OutlookApp");
								}
								// Outlook and Excel are tested with independent ifs. Word heads
								// the else-if chain that also covers the document-level,
								// PowerPoint, Visio and InfoPath hosts.
								if (NativeMethods.CompareOBDELIXStrings(fileName_, "excel"))
								{
									int iIndx;
									iIndx = NativeMethods.IndexOfOBDELIXString(template1[part], "public class");
									if (iIndx > 0)
										template1[part] = template1[part].Insert(iIndx, "[ComVisible(true)]\r\n\t");

									if (!IsRibbonSupported(targetProject))
									{
										tplRibbonSupport = tplRibbonSupport.Replace(
											"Office.IRibbonExtensibility", 
											"ObroVik.VSTO.IRibbonExtensibility");
									}

									iIndx = NativeMethods.LastIndexOfOBDELIXString(template1[part], "}");
									if (iIndx > 0)
										template1[part] = template1[part].Insert(iIndx, tplRibbonSupport);

									template1[part] = template1[part].Replace(
                                                    "%SAFE_BASECLASS%", 
                                                    "OBDELIXExcelAddin");
									template1[part] = template1[part].Replace(
                                                    "%SAFE_PIA%", 
                                                    "Excel = Microsoft.Office.Interop.Excel");
									template1[part] = template1[part].Replace(
                                                    "%SAFE_APPCLASS%", 
                                                    "Excel._Application");
									template1[part] = template1[part].Replace(
                                                    "%SAFE_PROPERTY%", 
                                                    "ExcelApp");
								}
								if(NativeMethods.CompareOBDELIXStrings(fileName_, "word"))
								{
									int iIndx;
									iIndx = NativeMethods.IndexOfOBDELIXString(template1[part], "public class");
									if (iIndx > 0)
										template1[part] = template1[part].Insert(iIndx, "[ComVisible(true)]\r\n\t");

									if (!IsRibbonSupported(targetProject))
									{
										tplRibbonSupport = tplRibbonSupport.Replace(
											"Office.IRibbonExtensibility", 
											"ObroVik.VSTO.IRibbonExtensibility");
									}

									iIndx = NativeMethods.LastIndexOfOBDELIXString(template1[part], "}");
									if (iIndx > 0)
										template1[part] = template1[part].Insert(iIndx, tplRibbonSupport);

									template1[part] = template1[part].Replace(
                                                    "%SAFE_BASECLASS%", 
                                                    "OBDELIXWordAddin");
									template1[part] = template1[part].Replace(
                                                    "%SAFE_PIA%", 
                                                    "Word = Microsoft.Office.Interop.Word");
									template1[part] = template1[part].Replace(
                                                    "%SAFE_APPCLASS%", 
                                                    "Word._Application");
									template1[part] = template1[part].Replace(
                                                    "%SAFE_PROPERTY%", 
                                                    "WordApp");
								}
								else
									if(NativeMethods.CompareOBDELIXStrings(fileName_, "DOC"))
									{
										// Document-level Word projects are refused when vsVersion
										// equals "8.0". The exception is caught below, shown as a
										// warning, and no file is written.
										if (NativeMethods.CompareOBDELIXStrings(vsVersion, "8.0"))
										{
											throw new OBDELIXUnknownAppTypeException(
												"Unsupported project type.");
										}

										int iIndx;
										iIndx = NativeMethods.IndexOfOBDELIXString(template1[part], "public class");
										if (iIndx > 0)
											template1[part] = template1[part].Insert(iIndx, "[ComVisible(true)]\r\n\t");

										// Ribbon code is added only when fVersion is set and
										// differs from "11.0". The snippet's ThisAddIn references
										// become ThisDocument so they point at the document class.
										if (!string.IsNullOrEmpty(fVersion))
										{
											if (!NativeMethods.CompareOBDELIXStrings(fVersion, "11.0"))
											{
												tplRibbonSupport = tplRibbonSupport.Replace(
													"ThisAddIn", 
													"ThisDocument");
												if (!IsRibbonSupported(targetProject))
												{
													tplRibbonSupport = tplRibbonSupport.Replace(
														"Office.IRibbonExtensibility", 
														"ObroVik.VSTO.IRibbonExtensibility");
												}

												iIndx = NativeMethods.LastIndexOfOBDELIXString(template1[part], "}");
												if (iIndx > 0)
													template1[part] = template1[part].Insert(iIndx, tplRibbonSupport);
											}
										}

										template1[part] = template1[part].Replace(
                                                    "%SAFE_BASECLASS%", 
                                                    "OBDELIXWordModule");
										template1[part] = template1[part].Replace(
                                                    "%SAFE_PIA%", 
                                                    "Word = Microsoft.Office.Interop.Word");
										template1[part] = template1[part].Replace(
                                                    "%SAFE_APPCLASS%", 
                                                    "Word._Application");
										template1[part] = template1[part].Replace(
                                                    "%SAFE_PROPERTY%", 
                                                    "WordApp");
									}
									else
										if(NativeMethods.CompareOBDELIXStrings(fileName_, "DOT"))
										{
											// Word template files follow exactly the same rules as
											// the Word document branch above.
											if (NativeMethods.CompareOBDELIXStrings(vsVersion, "8.0"))
											{
												throw new OBDELIXUnknownAppTypeException(
													"Unsupported project type.");
											}

											int iIndx;
											iIndx = NativeMethods.IndexOfOBDELIXString(template1[part], "public class");
											if (iIndx > 0)
												template1[part] = template1[part].Insert(iIndx, "[ComVisible(true)]\r\n\t");

											if (!string.IsNullOrEmpty(fVersion))
											{
												if (!NativeMethods.CompareOBDELIXStrings(fVersion, "11.0"))
												{
													tplRibbonSupport = tplRibbonSupport.Replace(
														"ThisAddIn", 
														"ThisDocument");
													if (!IsRibbonSupported(targetProject))
													{
														tplRibbonSupport = tplRibbonSupport.Replace(
															"Office.IRibbonExtensibility", 
															"ObroVik.VSTO.IRibbonExtensibility");
													}

													iIndx = NativeMethods.LastIndexOfOBDELIXString(template1[part], "}");
													if (iIndx > 0)
														template1[part] = template1[part].Insert(iIndx, tplRibbonSupport);
												}
											}

											template1[part] = template1[part].Replace(
                                                    "%SAFE_BASECLASS%", 
                                                    "OBDELIXWordModule");
											template1[part] = template1[part].Replace(
                                                    "%SAFE_PIA%", 
                                                    "Word = Microsoft.Office.Interop.Word");
											template1[part] = template1[part].Replace(
                                                    "%SAFE_APPCLASS%", 
                                                    "Word._Application");
											template1[part] = template1[part].Replace(
                                                    "%SAFE_PROPERTY%", 
                                                    "WordApp");
										}
										else
											if(NativeMethods.CompareOBDELIXStrings(fileName_, "XLS"))
											{
												// Excel workbook files follow the Word document
												// rules, with ThisWorkbook replacing ThisAddIn and
												// the Excel module base class.
												if (NativeMethods.CompareOBDELIXStrings(vsVersion, "8.0"))
												{
													throw new OBDELIXUnknownAppTypeException(
														"Unsupported project type.");
												}

												int iIndx;
												iIndx = NativeMethods.IndexOfOBDELIXString(template1[part], "public class");
												if (iIndx > 0)
													template1[part] = template1[part].Insert(iIndx, "[ComVisible(true)]\r\n\t");

												if (!string.IsNullOrEmpty(fVersion))
												{
													if (!NativeMethods.CompareOBDELIXStrings(fVersion, "11.0"))
													{
														tplRibbonSupport = tplRibbonSupport.Replace(
															"ThisAddIn", 
															"ThisWorkbook");
														if (!IsRibbonSupported(targetProject))
														{
															tplRibbonSupport = tplRibbonSupport.Replace(
																"Office.IRibbonExtensibility", 
																"ObroVik.VSTO.IRibbonExtensibility");
														}

														iIndx = NativeMethods.LastIndexOfOBDELIXString(template1[part], "}");
														if (iIndx > 0)
															template1[part] = template1[part].Insert(iIndx, tplRibbonSupport);
													}
												}

												template1[part] = template1[part].Replace(
                                                    "%SAFE_BASECLASS%", 
                                                    "OBDELIXExcelModule");
												template1[part] = template1[part].Replace(
                                                    "%SAFE_PIA%", 
                                                    "Excel = Microsoft.Office.Interop.Excel");
												template1[part] = template1[part].Replace(
                                                    "%SAFE_APPCLASS%", 
                                                    "Excel._Application");
												template1[part] = template1[part].Replace(
                                                    "%SAFE_PROPERTY%", 
                                                    "ExcelApp");
											}
											else
												if(NativeMethods.CompareOBDELIXStrings(fileName_, "XLT"))
												{
													// Excel template files are handled exactly like the
													// workbook branch above.
													if (NativeMethods.CompareOBDELIXStrings(vsVersion, "8.0"))
													{
														throw new OBDELIXUnknownAppTypeException(
															"Unsupported project type.");
													}

													int iIndx;
													iIndx = NativeMethods.IndexOfOBDELIXString(template1[part], "public class");
													if (iIndx > 0)
														template1[part] = template1[part].Insert(iIndx, "[ComVisible(true)]\r\n\t");

													if (!string.IsNullOrEmpty(fVersion))
													{
														if (!NativeMethods.CompareOBDELIXStrings(fVersion, "11.0"))
														{
															tplRibbonSupport = tplRibbonSupport.Replace(
																"ThisAddIn", 
																"ThisWorkbook");
															if (!IsRibbonSupported(targetProject))
															{
																tplRibbonSupport = tplRibbonSupport.Replace(
																	"Office.IRibbonExtensibility", 
																	"ObroVik.VSTO.IRibbonExtensibility");
															}

															iIndx = NativeMethods.LastIndexOfOBDELIXString(template1[part], "}");
															if (iIndx > 0)
																template1[part] = template1[part].Insert(iIndx, tplRibbonSupport);
														}
													}

													template1[part] = template1[part].Replace(
                                                    "%SAFE_BASECLASS%", 
                                                    "OBDELIXExcelModule");
													template1[part] = template1[part].Replace(
                                                    "%SAFE_PIA%", 
                                                    "Excel = Microsoft.Office.Interop.Excel");
													template1[part] = template1[part].Replace(
                                                    "%SAFE_APPCLASS%", 
                                                    "Excel._Application");
													template1[part] = template1[part].Replace(
                                                    "%SAFE_PROPERTY%", 
                                                    "ExcelApp");
												}
												else
													if(NativeMethods.CompareOBDELIXStrings(fileName_, "PowerPoint"))
													{
														// PowerPoint gets the attribute and the ribbon code
														// in the same way as the Excel and Word add-in
														// branches.
														int iIndx;
														iIndx = NativeMethods.IndexOfOBDELIXString(template1[part], "public class");
														if (iIndx > 0)
															template1[part] = template1[part].Insert(iIndx, "[ComVisible(true)]\r\n\t");

														if (!IsRibbonSupported(targetProject))
														{
															tplRibbonSupport = tplRibbonSupport.Replace(
																"Office.IRibbonExtensibility", 
																"ObroVik.VSTO.IRibbonExtensibility");
														}

														iIndx = NativeMethods.LastIndexOfOBDELIXString(template1[part], "}");
														if (iIndx > 0)
															template1[part] = template1[part].Insert(iIndx, tplRibbonSupport);

														template1[part] = template1[part].Replace(
                                                    "%SAFE_BASECLASS%", 
                                                    "OBDELIXPowerPointAddin");
														template1[part] = template1[part].Replace(
                                                    "%SAFE_PIA%", 
                                                    "PowerPoint = Microsoft.Office.Interop.PowerPoint");
														template1[part] = template1[part].Replace(
                                                    "%SAFE_APPCLASS%", 
                                                    "PowerPoint._Application");
														template1[part] = template1[part].Replace(
                                                    "%SAFE_PROPERTY%", 
                                                    "PowerPointApp");
													}
													else 
													if(NativeMethods.CompareOBDELIXStrings(fileName_, "Visio"))
													{
														// Visio and InfoPath receive only the four
														// placeholder replacements, with no COM-visibility
														// attribute and no ribbon code.
														template1[part] = template1[part].Replace(
                                                    "%SAFE_BASECLASS%", 
                                                    "OBDELIXVisioAddin");
														template1[part] = template1[part].Replace(
                                                    "%SAFE_PIA%", 
                                                    "Visio = Microsoft.Office.Interop.Visio");
														template1[part] = template1[part].Replace(
                                                    "%SAFE_APPCLASS%", 
                                                    "Visio.Application");
														template1[part] = template1[part].Replace(
                                                    "%SAFE_PROPERTY%", 
                                                    "VisioApp");
													}
													else
														if(NativeMethods.CompareOBDELIXStrings(fileName_, "InfoPath"))
														{
															template1[part] = template1[part].Replace(
                                                    "%SAFE_BASECLASS%", 
                                                    "OBDELIXInfoPathAddin");
															template1[part] = template1[part].Replace(
                                                    "%SAFE_PIA%", 
                                                    "InfoPath = Microsoft.Office.Interop.InfoPath");
															template1[part] = template1[part].Replace(
                                                    "%SAFE_APPCLASS%", 
                                                    "InfoPath._Application3");
															template1[part] = template1[part].Replace(
                                                    "%SAFE_PROPERTY%", 
                                                    "InfoPathApp");
														}

								// AddConnectionCode runs inside the part loop, so it is called at
								// the last part only: the startup and shutdown code goes in once.
								if (part == template1.Length - 1)
									AddConnectionCode(OBDELIXProjectLang.CSharp, category, tplClassName, 
                                                            targetItemName);
								break;
							}
							
							// Reached only when GetExtension returns false. The exception is
							// caught at the end of the method and shown as a warning.
							throw new OBDELIXUnknownAppTypeException(
                                "Unknown application type.");

						// The Outlook event and options-page wizards fill the namespace, the class
						// name, a GUID and a ProgID of the form projectName.className. For
						// example, project MyAddin and item ItemsEvents1.cs give the ProgID
						// MyAddin.ItemsEvents1.
						case "WIZARD_NAME = OUTLOOKOPTIONSPAGEWIZ":
						case "WIZARD_NAME = OUTLOOKITEMSEVENTSWIZ":
						case "WIZARD_NAME = OUTLOOKFOLDERSEVENTSWIZ":
						case "WIZARD_NAME = OUTLOOKITEMEVENTSWIZ":
							template1[part] = template1[part].Replace(
                                            "%SAFE_NAMESPACE_NAME%", 
                                            rootNamespace);
							template1[part] = template1[part].Replace(
                                            "%SAFE_CLASS_NAME%", 
                                            tplClassName);
							// Guid.NewGuid runs once per part, so separate parts that each contain
							// %SAFE_GUID% receive different GUIDs.
							template1[part] = template1[part].Replace(
                                            "%SAFE_GUID%", 
                                            NativeMethods.ToUpperOBDELIXString(
                                            Guid.NewGuid().ToString()));
							template1[part] = template1[part].Replace(
                                            "%SAFE_PROGID%", 
                                            projectName + "." + tplClassName);
							
							if (GetExtension(
										projectItems.ContainingProject.FullName, 
										ref fileName_, ref category, ref targetItemName, 
										ref targetProject, ref fVersion))
							{
								if (NativeMethods.CompareOBDELIXStrings(fileName_, "outlook"))
								{
									// For the options page, the first project property named
									// ComVisible is set to true. A project without that property
									// is left unchanged.
									if (NativeMethods.CompareOBDELIXStrings(templateName, 
												"WIZARD_NAME = OUTLOOKOPTIONSPAGEWIZ"))
									{
										for (int i=1; i<=projectItems.ContainingProject.Properties.Count; i++)
										{
											if (NativeMethods.CompareOBDELIXStrings(projectItems.ContainingProject.Properties.Item(i).Name, 
												"ComVisible"))
											{
												projectItems.ContainingProject.Properties.Item(i).Value = true;
												break;
											}
										}
									}
								}
								else
								{
									// For hosts other than Outlook, these wizards reject the four
									// document-level file types and accept the others without
									// further changes.
									if (NativeMethods.CompareOBDELIXStrings(fileName_, "DOC"))
									{
										throw new OBDELIXUnknownAppTypeException(
											"Unsupported project type.");
									}
									else if (NativeMethods.CompareOBDELIXStrings(fileName_, "DOT"))
									{
										throw new OBDELIXUnknownAppTypeException(
											"Unsupported project type.");
									}
									else if (NativeMethods.CompareOBDELIXStrings(fileName_, "XLS"))
									{
										throw new OBDELIXUnknownAppTypeException(
											"Unsupported project type.");
									}
									else if (NativeMethods.CompareOBDELIXStrings(fileName_, "XLT"))
									{
										throw new OBDELIXUnknownAppTypeException(
											"Unsupported project type.");
									}
								}
							}
							else
								throw new OBDELIXUnknownAppTypeException(
										"Unknown application type.");
							
							break;
						// The ClickOnce module wizard only requires GetExtension to succeed. It
						// replaces the namespace and the class name and leaves every other
						// placeholder as it is.
						case "WIZARD_NAME = ADXCLICKONCEMODULEWIZ":
							if (GetExtension(
								projectItems.ContainingProject.FullName, 
								ref fileName_, ref category, ref targetItemName, 
								ref targetProject, ref fVersion))
							{
								template1[part] = template1[part].Replace(
                                            "%SAFE_NAMESPACE_NAME%", 
                                            rootNamespace);
								template1[part] = template1[part].Replace(
                                            "%SAFE_CLASS%", 
                                            tplClassName);
							}
							else
								throw new OBDELIXUnknownAppTypeException(
										"Unknown application type.");
							break;
					}
					}

					// FileMode.Create replaces any existing file with this name. Because the file
					// is opened only after all parts are processed, an exception during
					// replacement leaves no new file behind.
					outputFile = new FileStream(
						Path.Combine(destdir, newItemName), FileMode.Create, FileAccess.Write);
					sw = new StreamWriter(outputFile);
						
					for (int x = 0; x < template1.Length;x++)
					{
						// WriteLine adds a line terminator after every part, including the last.
						sw.WriteLine(template1[x]);

					}

					sw.Close();
					outputFile.Close();
					NativeMethods.ReleaseComObject(templateGenerator);

					return Path.Combine(destdir, newItemName);
					
		
				} 
				else
				{
					// The COM object is released on both the path that writes nothing and the
					// success path.
					NativeMethods.ReleaseComObject(templateGenerator);
				}

			}
			catch (OBDELIXUnknownAppTypeException excSrc)
			{
				// Unknown-type errors show a warning box captioned with the exception's Source.
				// Other errors go to DoError with this instance. Both paths release the COM object
				// and close whichever streams were opened, and the method then returns
				// string.Empty.
				MessageBox.Show(excSrc.Message, excSrc.Source, 
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if (templateGenerator != null)
					NativeMethods.ReleaseComObject(templateGenerator);
				if (sw != null) sw.Close();
				if (outputFile != null) outputFile.Close();
			}
			catch(Exception exc) 
			{
				NativeMethods.DoError(this, exc);
				if (templateGenerator != null)
					NativeMethods.ReleaseComObject(templateGenerator);
				if (sw != null) sw.Close();
				if (outputFile != null) outputFile.Close();
			}

			return string.Empty;
		}
		
		/// <summary>
		/// Renders a template like RenderTemplateCSharp, with three differences. The text is split
		/// on '^' instead of apostrophes. Only the four Outlook wizards get placeholder
		/// replacement, and only for the namespace and the class name. No host detection,
		/// attribute, ribbon code or connection code is involved, so parts for any other wizard
		/// name are written unchanged.
		/// </summary>
		private string RenderTemplateChrome(int template, string templateName, 
			string newItemName, string destdir, string projectName, bool shimed, 
			string sdkRoot, string vsVersion, object[] parameters)
		{
			FileStream outputFile = null;
			StreamWriter sw = null;
			object templateGenerator = null;

			try
			{
				Type type = NativeMethods.GetTypeFromProgID("ADXVSTOUtils_DelphiPrism.TemplateGenerator");
				if (type == null)
					throw new Exception("Class TemplateGenerator is not registered.");
				
				templateGenerator = Activator.CreateInstance(type);
				if (Convert.ToInt32(templateGenerator.GetType().InvokeMember("IsRegistered", 
					BindingFlags.InvokeMethod, null, templateGenerator, null)) == 2)
					throw new Exception("ObroVik library is not activated!");

				string rootNamespace = projectName;

				for (int i=1; i<=projectItems.ContainingProject.Properties.Count; i++)
				{
					if (NativeMethods.CompareOBDELIXStrings(
                                projectItems.ContainingProject.Properties.Item(i).Name, 
											"DefaultNamespace"))
						{
							rootNamespace = (string)projectItems.ContainingProject.Properties.
                                                    Item(i).Value;
							break;
						}
				}

				string tplClassName = Path.GetFileNameWithoutExtension(newItemName);

				// Example: text x^y is written as the two lines x and y.
				string[] template1 = Convert.ToString(templateGenerator.GetType().
                            InvokeMember("GetTemplate", BindingFlags.InvokeMethod, 
                            null, templateGenerator, 
                            new object[1] {template})).Split(new char[1] {'^'});

				if (template1.Length > 0)
				{
					for (int part = 0; part < template1.Length; part++)
					{
					switch (templateName)
					{
						case "WIZARD_NAME = OUTLOOKOPTIONSPAGEWIZ":
						case "WIZARD_NAME = OUTLOOKITEMSEVENTSWIZ":
						case "WIZARD_NAME = OUTLOOKFOLDERSEVENTSWIZ":
						case "WIZARD_NAME = OUTLOOKITEMEVENTSWIZ":
							template1[part] = template1[part].Replace(
                                            "%SAFE_NAMESPACE_NAME%", 
                                            rootNamespace);
							template1[part] = template1[part].Replace(
                                            "%SAFE_CLASS_NAME%", 
                                            tplClassName);
							break;
					}
					}

					// The write steps match the C# renderer: the file is overwritten, one line is
					// written per part, and the generator is released after the streams close.
					outputFile = new FileStream(Path.Combine(destdir, newItemName), 
						FileMode.Create, FileAccess.Write);
					sw = new StreamWriter(outputFile);
						
					for (int x = 0; x < template1.Length;x++)
					{
						sw.WriteLine(template1[x]);

					}

					sw.Close();
					outputFile.Close();
					NativeMethods.ReleaseComObject(templateGenerator);

					return Path.Combine(destdir, newItemName);
				} 
				else
				{
					NativeMethods.ReleaseComObject(templateGenerator);
				}

			}
			catch (OBDELIXUnknownAppTypeException excSrc)
			{
				MessageBox.Show(excSrc.Message, excSrc.Source, 
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if (templateGenerator != null)
					NativeMethods.ReleaseComObject(templateGenerator);
				if (sw != null) sw.Close();
				if (outputFile != null) outputFile.Close();
			}
			catch(Exception exc) 
			{
				NativeMethods.DoError(this, exc);
				if (templateGenerator != null)
					NativeMethods.ReleaseComObject(templateGenerator);
				if (sw != null) sw.Close();
				if (outputFile != null) outputFile.Close();
			}

			return string.Empty;
		}

		/// <summary>
		/// Opens, through OBDELIXRegistry under LocalMachine, the key
		/// Software\Microsoft\VisualStudio\&lt;vsVersion&gt;\Projects\&lt;language&gt;. For
		/// example, vsVersion 9.0 reads
		/// Software\Microsoft\VisualStudio\9.0\Projects\&lt;language&gt;. When the key does not
		/// open and CurrentKey is null, the method returns false.
		/// </summary>
		private bool IsLanguageInstalled(string vsVersion, string language)
		{
			using (OBDELIXRegistry regKey = 
				OBDELIXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\" + 
					vsVersion + @"\Projects\" + language, false))
			{
				if (regKey.CurrentKey != null)
				{
					// The project templates directory is checked first and the item templates
					// directory second. Either one existing on disk is enough for true.
					string tmpl = (string)regKey.CurrentKey.GetValue("ProjectTemplatesDir", 
                                                                    string.Empty);
					if (Directory.Exists(tmpl))
						return true;

					tmpl = (string)regKey.CurrentKey.GetValue("ItemTemplatesDir", string.Empty);
					if (Directory.Exists(tmpl))
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Writes each string as one line to fileName, replacing any existing file. The streams are
		/// closed before DoError reports an error, and the error is not rethrown, so the caller
		/// gets no signal of failure.
		/// </summary>
		private void WriteStrings(string fileName, string[] strings)
		{
			FileStream outputFile = null;
			StreamWriter sw = null;
			try
			{
				outputFile = new FileStream(fileName, FileMode.Create, FileAccess.Write);
				sw = new StreamWriter(outputFile);
				for (int i = 0; i < strings.Length; i ++)
				{
					sw.WriteLine(strings[i]);
				}
				sw.Close();
				outputFile.Close();
			}
			catch(Exception exc) 
			{
				if (sw != null) sw.Close();
				if (outputFile != null) outputFile.Close();
				NativeMethods.DoError(this, exc);
			}
		}

		/// <summary>
		/// Runs File.SaveAll through the IDE command system only when the command is found and
		/// currently available. Any exception during the lookup is swallowed, and the save is then
		/// skipped.
		/// </summary>
		private void SaveSolution()
		{
			Command save = null;
			try
			{
				save = application.Commands.Item("File.SaveAll", -1);
			}
			catch
			{

			}

			if (save != null)
			{
				if (save.IsAvailable)
				{
					application.ExecuteCommand("File.SaveAll", string.Empty);
				}
			}
		}

		/// <summary>
		/// Builds the full path of the project's output file from the FULLPATH and OUTPUTFILENAME
		/// project properties and the active configuration's OutputPath. Only the three listed
		/// project kinds are handled; any other kind throws.
		/// </summary>
		private string GetPrimaryOutput(Project project, SolutionBuild solutionBuild)
		{
			string PrOut = string.Empty;

			// The kind string passes through ToUpperOBDELIXString before it is matched against the
			// upper-case GUID labels.
			switch (NativeMethods.ToUpperOBDELIXString(project.Kind))
			{
				case "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}":
				case "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}":
				case "{E6FDF86B-F3D1-11D4-8576-0002A516ECE8}":
					Property pr;
					string Fullpath = string.Empty;
					string OutputFileName = string.Empty;
					
					// All properties are scanned. If a name occurs more than once, the last value
					// wins; a missing property keeps its empty initial value.
					for (int i=1; i<=project.Properties.Count; i++)
					{
						pr = project.Properties.Item(i);
						if (NativeMethods.CompareOBDELIXStrings(pr.Name, "FULLPATH"))
							Fullpath = (string)pr.Value;
						else if (NativeMethods.CompareOBDELIXStrings(pr.Name, "OUTPUTFILENAME"))
							OutputFileName = (string)pr.Value;
					}

					// OutputPath is read from the active configuration, so the result follows
					// whichever configuration is selected in the IDE.
					Configuration CurrentConfiguration = 
						project.ConfigurationManager.ActiveConfiguration;

					string tmpPrOut = Convert.ToString(
						CurrentConfiguration.Properties.Item("OutputPath").Value);

					// Example: Fullpath C:\Proj\, OutputPath bin\Debug\ and OutputFileName
					// Addin.dll give C:\Proj\bin\Debug\Addin.dll. A rooted OutputPath such as
					// D:\Out\ gives D:\Out\Addin.dll and ignores Fullpath. An empty OutputPath
					// puts the file directly under Fullpath.
					if (tmpPrOut != string.Empty)
					{
						if (Path.IsPathRooted(tmpPrOut))
						{
							PrOut = Path.Combine(tmpPrOut, OutputFileName);
						}
						else
						{
							// GetFullPath resolves relative segments, so an OutputPath of ..\bin
							// under C:\Proj\ becomes C:\bin before the file name is appended.
							PrOut = Path.GetFullPath(Path.Combine(Fullpath, tmpPrOut));
							PrOut = Path.Combine(PrOut, OutputFileName);
						}
					}
					else PrOut = Path.Combine(Fullpath, OutputFileName);

					break;
				default:
					throw new Exception("Unsupported project type.");
			}

			return PrOut;
		}
	}
}
