// Stand-in for Visual Studio itself, the host of the wizards and the package: an IDE over folders
// of solution and project files, with only the automation members the project calls. Solutions and
// projects are really created, copied, read and saved; references are recorded in the project
// file; windows open, activate and close. Automation hands these classes out as EnvDTE interfaces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using EnvDTE;

namespace ObroVik.StandIns
{
	public class VisualStudio : Microsoft.VisualStudio.OLE.Interop.IServiceProvider
	{
		/// <summary>Visual Studio's standard command set, with the build and clean commands.</summary>
		public const string VSStd97 = "{5EFC7975-14BC-11CF-9B2B-00AA00573819}";
		private readonly StandInEvents events = new StandInEvents();
		private readonly StandInWindows windows;
		private readonly StandInSolution solution;

		public VisualStudio(string version)
		{
			RegistryRoot = @"Software\Microsoft\VisualStudio\" + version;
			solution = new StandInSolution(this);
			windows = new StandInWindows(this);
			MainWindow = new StandInWindow(this, "Microsoft Visual Studio", null);
			MainWindow.Form = new System.Windows.Forms.Form { Text = MainWindow.Caption, ShowInTaskbar = false };
			windows.Open("Solution Explorer", EnvDTE.Constants.vsWindowKindSolutionExplorer, null);
			Selected = new List<StandInProject>();
		}

		/// <summary>The IDE as the wizards and the package see it.</summary>
		public DTE Application
		{
			get { return Automation.As<DTE>(this); }
		}

		/// <summary>The projects selected in Solution Explorer.</summary>
		public List<StandInProject> Selected { get; private set; }

		public string RegistryRoot { get; private set; }
		public bool SuppressUI { get; set; }
		public StandInWindow MainWindow { get; private set; }
		public StandInWindow ActiveWindow { get; internal set; }
		public StandInSolution Solution { get { return solution; } }
		public StandInWindows Windows { get { return windows; } }
		public StandInCommands Commands { get { return new StandInCommands(); } }

		public object ActiveSolutionProjects
		{
			get { return Selected.ConvertAll(p => (Project)Automation.Wrap(p, typeof(Project))).ToArray(); }
		}

		public StandInEvents Events { get { return events; } }

		/// <summary>
		/// Saves all, or builds or cleans the selected projects. Nothing is compiled: the build
		/// raises the command's events and, for each selected project, that it was built.
		/// </summary>
		public void ExecuteCommand(string commandName, string commandArgs)
		{
			// Only these three command names are known, and any other throws ArgumentException
			// here, whereas Visual Studio throws a COMException for a command it does not know.
			if (NameIs(commandName, "File.SaveAll"))
				solution.SaveAll();
			else if (NameIs(commandName, "Build.CleanSelection"))
				events.get_CommandEvents(VSStd97, 889).Raise();
			else if (NameIs(commandName, "Build.BuildSelection"))
			{
				events.get_CommandEvents(VSStd97, 886).Raise();
				foreach (StandInProject project in Selected)
					events.BuildEvents.Raise(project.UniqueName);
			}
			else
				throw new ArgumentException("No such command: " + commandName);
		}

		/// <summary>The services Visual Studio gives a package: the IDE itself.</summary>
		public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
		{
			ppvObject = IntPtr.Zero;
			// Only the DTE service is offered, and riid is ignored: the IDE's IUnknown is returned
			// whatever interface was asked for, whereas Visual Studio serves many services and
			// returns the requested interface.
			if (guidService != typeof(_DTE).GUID)
				return unchecked((int)0x80004002);
			ppvObject = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(Application);
			return 0;
		}

		internal static bool NameIs(object name, string value)
		{
			return name is string && string.Equals((string)name, value, StringComparison.OrdinalIgnoreCase);
		}
	}

	public class StandInCommands
	{
		public StandInCommand Item(object index, int id)
		{
			if (VisualStudio.NameIs(index, "File.SaveAll"))
				return new StandInCommand();
			throw new ArgumentException("No such command: " + index);
		}
	}

	public class StandInCommand
	{
		/// <summary>
		/// Always true in this stub; in Visual Studio a command's availability depends on the
		/// current context.
		/// </summary>
		public bool IsAvailable { get { return true; } }
	}

	public class StandInWindows : IEnumerable<StandInWindow>
	{
		private readonly VisualStudio ide;
		private readonly List<StandInWindow> windows = new List<StandInWindow>();

		internal StandInWindows(VisualStudio ide)
		{
			this.ide = ide;
		}

		public int Count
		{
			get { return windows.Count; }
		}

		/// <summary>A window by 1-based position, caption or kind.</summary>
		public StandInWindow Item(object index)
		{
			if (index is int)
				return windows[(int)index - 1];
			foreach (StandInWindow window in windows)
			{
				if (VisualStudio.NameIs(index, window.Caption) || VisualStudio.NameIs(index, window.Kind))
					return window;
			}
			throw new ArgumentException("No such window: " + index);
		}

		internal StandInWindow Open(string caption, string kind, object windowObject)
		{
			StandInWindow window = new StandInWindow(ide, caption, kind);
			window.Object = windowObject;
			windows.Add(window);
			return window;
		}

		internal void Close(StandInWindow window)
		{
			windows.Remove(window);
			if (ide.ActiveWindow == window)
				ide.ActiveWindow = null;
		}

		public IEnumerator<StandInWindow> GetEnumerator()
		{
			return windows.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return windows.GetEnumerator();
		}
	}

	public class StandInWindow
	{
		private readonly VisualStudio ide;

		internal StandInWindow(VisualStudio ide, string caption, string kind)
		{
			this.ide = ide;
			Caption = caption;
			Kind = kind;
		}

		public string Caption { get; private set; }
		public string Kind { get; private set; }
		public object Object { get; internal set; }
		public bool Visible { get; set; }
		/// <summary>Only the main window has a window handle, as dialogs take it for their owner.</summary>
		public IntPtr HWnd { get { return Form != null ? Form.Handle : IntPtr.Zero; } }

		internal System.Windows.Forms.Form Form;

		public void Activate()
		{
			Visible = true;
			ide.ActiveWindow = this;
		}

		public void Close(vsSaveChanges saveChanges)
		{
			// With vsSaveChangesYes this stub saves the whole solution, not just the window's own
			// document as Visual Studio does.
			if (saveChanges == vsSaveChanges.vsSaveChangesYes)
				ide.Solution.SaveAll();
			ide.Windows.Close(this);
		}
	}

	public class StandInSolution
	{
		private readonly VisualStudio ide;
		private readonly List<StandInProject> projects = new List<StandInProject>();

		internal StandInSolution(VisualStudio ide)
		{
			this.ide = ide;
			FullName = string.Empty;
		}

		public string FullName { get; private set; }
		public StandInSolution Projects { get { return this; } }
		public StandInConfiguration SolutionBuild { get { return new StandInConfiguration(null); } }

		public IEnumerator GetEnumerator()
		{
			return projects.ConvertAll(p => Automation.Wrap(p, typeof(Project))).GetEnumerator();
		}
		public int Count { get { return projects.Count; } }

		public StandInProject Item(object index)
		{
			if (index is int)
				return projects[(int)index - 1];
			return projects.Find(p => VisualStudio.NameIs(index, p.Name));
		}

		public void Create(string destination, string name)
		{
			projects.Clear();
			FullName = Path.Combine(destination, name + ".sln");
		}

		/// <summary>Copies the template to the project file and opens it.</summary>
		public StandInProject AddFromTemplate(string fileName, string destination, string projectName, bool exclusive)
		{
			string projectFile = Path.Combine(destination, projectName);
			File.Copy(fileName, projectFile, true);
			return AddFromFile(projectFile, exclusive);
		}

		/// <summary>Opens a project file; a setup project opens its File System editor.</summary>
		public StandInProject AddFromFile(string fileName, bool exclusive)
		{
			if (exclusive)
				projects.Clear();
			StandInProject project = StandInProject.Load(ide, fileName);
			projects.Add(project);
			if (project.Object is DeployPluginsLib80.IVsdDeployable)
				ide.Windows.Open(project.Name + " (File System)", null, new FileSystemEditor()).Activate();
			return project;
		}

		public void SaveAs(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				throw new ArgumentException("The solution file name is empty.");
			FullName = fileName;
			SaveAll();
		}

		internal void SaveAll()
		{
			StringBuilder sln = new StringBuilder("Microsoft Visual Studio Solution File, Format Version 10.00\r\n");
			foreach (StandInProject project in projects)
			{
				project.Save(project.FullName);
				sln.AppendFormat("Project(\"{0}\") = \"{1}\", \"{2}\"\r\nEndProject\r\n", project.Kind, project.Name, project.FullName);
			}
			if (FullName.Length > 0)
				File.WriteAllText(FullName, sln.ToString());
		}

		private class FileSystemEditor : dpplg80.IVsdFileSystemEditor
		{
		}
	}

	/// <summary>
	/// An MSBuild project (C#, VB or Oxygene): its items and references come from its file, and
	/// references added are written back when it is saved.
	/// </summary>
	public class StandInProject
	{
		private readonly VisualStudio ide;
		private readonly List<StandInProjectItem> items = new List<StandInProjectItem>();
		protected XmlDocument document;

		protected StandInProject(VisualStudio ide, string fullName)
		{
			this.ide = ide;
			FullName = fullName;
		}

		private static readonly string[] ItemTypes = { "Compile", "None", "EmbeddedResource", "Content" };

		internal static StandInProject Load(VisualStudio ide, string fileName)
		{
			if (Path.GetExtension(fileName).Equals(".vdproj", StringComparison.OrdinalIgnoreCase))
				return new StandInSetupProject(ide, fileName);
			StandInProject project = new StandInProject(ide, fileName);
			project.document = new XmlDocument();
			project.document.Load(fileName);
			project.Object = new StandInVSProject();
			foreach (XmlElement element in project.Elements("*"))
			{
				string include = element.GetAttribute("Include");
				if (element.LocalName == "Reference")
					((StandInVSProject)project.Object).References.Read(element);
				else if (include.Length > 0 && Array.IndexOf(ItemTypes, element.LocalName) >= 0)
					project.items.Add(new StandInProjectItem(project, Path.GetFileName(include.Replace('\\', '/'))));
			}
			return project;
		}

		public string FullName { get; private set; }
		public string Name { get { return Path.GetFileNameWithoutExtension(FullName); } }
		public object Object { get; protected set; }
		public string UniqueName { get { return FullName; } }

		/// <summary>FullPath, AssemblyName, OutputFileName and DefaultNamespace, read from the project file.</summary>
		public StandInProperties Properties
		{
			get
			{
				string assemblyName = Value("AssemblyName", null);
				// OutputFileName is always the assembly name plus .dll here, while Visual Studio
				// derives it from the project's output type, giving .exe for an application.
				return new StandInProperties("FullPath", Path.GetDirectoryName(FullName) + Path.DirectorySeparatorChar,
					"AssemblyName", assemblyName, "OutputFileName", assemblyName + ".dll", "DefaultNamespace", Value("RootNamespace", null));
			}
		}

		public StandInProject ConfigurationManager { get { return this; } }
		public StandInConfiguration ActiveConfiguration { get { return new StandInConfiguration(this); } }

		/// <summary>
		/// The text of the first element of that name; with a configuration, the first in a
		/// PropertyGroup whose Condition names it, alone or with a platform.
		/// </summary>
		internal string Value(string name, string configuration)
		{
			foreach (XmlElement element in Elements(name))
			{
				string condition = ((XmlElement)element.ParentNode).GetAttribute("Condition");
				if (configuration == null || condition.Contains("'" + configuration + "'") || condition.Contains("'" + configuration + "|"))
					return element.InnerText;
			}
			return string.Empty;
		}

		public DTE DTE { get { return ide.Application; } }

		public string Kind
		{
			get
			{
				switch (Path.GetExtension(FullName).ToLowerInvariant())
				{
					case ".csproj": return "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
					case ".vbproj": return "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}";
					case ".vdproj": return "{54435603-DBB4-11D2-8724-00A0C9A8B90C}";
					case ".vcproj": return "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";
					case ".oxygene": return "{656346D9-4656-40DA-A068-22D5425D4639}";
					// Any other extension throws here, whereas Visual Studio gives every loaded
					// project a kind.
					default: throw new NotSupportedException("Unknown project type: " + FullName);
				}
			}
		}

		public StandInProjectItems ProjectItems
		{
			get { return new StandInProjectItems(this, Automation.Wrap(this, typeof(Project)), items); }
		}

		internal VisualStudio IDE { get { return ide; } }

		internal IEnumerable<XmlElement> Elements(string name)
		{
			foreach (XmlNode node in document.GetElementsByTagName(name))
			{
				if (node is XmlElement)
					yield return (XmlElement)node;
			}
		}

		public virtual void Save(string fileName)
		{
			((StandInVSProject)Object).References.Write(document);
			document.Save(fileName);
		}
	}

	public class StandInProjectItems
	{
		private readonly StandInProject project;
		private readonly List<StandInProjectItem> items;

		internal StandInProjectItems(StandInProject project, object parent, List<StandInProjectItem> items)
		{
			this.project = project;
			this.items = items;
			Parent = parent;
		}

		public object Parent { get; private set; }
		public StandInProject ContainingProject { get { return project; } }
		public int Count { get { return items.Count; } }

		public StandInProjectItem Item(object index)
		{
			if (index is int)
				return items[(int)index - 1];
			return items.Find(i => VisualStudio.NameIs(index, i.Name));
		}
	}

	public class StandInProjectItem
	{
		private readonly StandInProject project;

		internal StandInProjectItem(StandInProject project, string name)
		{
			this.project = project;
			Name = name;
		}

		public string Name { get; private set; }

		public StandInProjectItems ProjectItems
		{
			// A project item never has child items in this stub, whereas Visual Studio lists
			// nested items such as dependent files.
			get { return new StandInProjectItems(project, Automation.Wrap(this, typeof(ProjectItem)), new List<StandInProjectItem>()); }
		}

		public StandInWindow Open(string viewKind)
		{
			return project.IDE.Windows.Open(Name, viewKind, null);
		}
	}

	/// <summary>The language project object (Project.Object), reached by late binding.</summary>
	public class StandInVSProject
	{
		internal StandInVSProject()
		{
			References = new StandInReferences();
		}

		public StandInReferences References { get; private set; }
	}

	public class StandInReferences
	{
		private readonly List<StandInReference> references = new List<StandInReference>();

		public int Count { get { return references.Count; } }

		public StandInReference Item(int index)
		{
			return references[index - 1];
		}

		public StandInReference Add(string path)
		{
			StandInReference reference = Find(path);
			if (reference == null)
			{
				reference = new StandInReference(path);
				references.Add(reference);
			}
			return reference;
		}

		/// <summary>The reference of that name, with or without ".dll", or null.</summary>
		public StandInReference Find(string identity)
		{
			string name = StandInReference.NameOf(identity);
			return references.Find(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		internal void Read(XmlElement element)
		{
			StandInReference reference = new StandInReference(element.GetAttribute("Include"));
			reference.Element = element;
			references.Add(reference);
		}

		internal void Write(XmlDocument document)
		{
			XmlElement group = null;
			foreach (StandInReference reference in references)
			{
				if (reference.Element != null)
					continue;
				if (group == null)
					group = (XmlElement)document.DocumentElement.AppendChild(document.CreateElement("ItemGroup", document.DocumentElement.NamespaceURI));
				reference.Element = (XmlElement)group.AppendChild(document.CreateElement("Reference", document.DocumentElement.NamespaceURI));
				reference.Element.SetAttribute("Include", reference.Name);
				if (reference.Path != reference.Name)
					Child(reference.Element, "HintPath").InnerText = reference.Path;
				Child(reference.Element, "Private").InnerText = reference.CopyLocal ? "True" : "False";
				Child(reference.Element, "SpecificVersion").InnerText = reference.SpecificVersion ? "True" : "False";
			}
		}

		private static XmlElement Child(XmlElement element, string name)
		{
			foreach (XmlNode node in element.ChildNodes)
			{
				if (node.LocalName == name)
					return (XmlElement)node;
			}
			return (XmlElement)element.AppendChild(element.OwnerDocument.CreateElement(name, element.NamespaceURI));
		}
	}

	public class StandInReference
	{
		internal StandInReference(string path)
		{
			Path = path;
			Name = NameOf(path);
			CopyLocal = true;
			SpecificVersion = true;
		}

		internal static string NameOf(string path)
		{
			string name = System.IO.Path.GetFileName(path.Replace('\\', '/'));
			return name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
		}

		internal XmlElement Element;
		public string Name { get; private set; }
		public string Path { get; private set; }
		public bool CopyLocal { get; set; }
		public bool SpecificVersion { get; set; }
	}

	public class StandInConfiguration
	{
		private readonly StandInProject project;

		internal StandInConfiguration(StandInProject project)
		{
			this.project = project;
		}

		public StandInConfiguration ActiveConfiguration { get { return this; } }
		/// <summary>
		/// Fixed at Debug in this stub, instead of the solution's active configuration as in Visual
		/// Studio.
		/// </summary>
		public string Name { get { return "Debug"; } }
		public string ConfigurationName { get { return Name; } }

		public StandInProperties Properties
		{
			get { return new StandInProperties("OutputPath", project.Value("OutputPath", Name)); }
		}
	}

	public class StandInProperties
	{
		private readonly List<StandInProperty> properties = new List<StandInProperty>();

		internal StandInProperties(params string[] namesAndValues)
		{
			for (int i = 0; i < namesAndValues.Length; i += 2)
				properties.Add(new StandInProperty { Name = namesAndValues[i], Value = namesAndValues[i + 1] });
		}

		public int Count { get { return properties.Count; } }

		public StandInProperty Item(object index)
		{
			if (index is int)
				return properties[(int)index - 1];
			return properties.Find(p => VisualStudio.NameIs(index, p.Name));
		}
	}

	public class StandInProperty
	{
		public string Name { get; set; }
		public object Value { get; set; }
	}

	public class StandInEvents
	{
		private readonly Dictionary<string, StandInCommandEvents> commands = new Dictionary<string, StandInCommandEvents>();
		private readonly StandInBuildEvents buildEvents = new StandInBuildEvents();

		public StandInBuildEvents BuildEvents { get { return buildEvents; } }

		public StandInCommandEvents get_CommandEvents(string guid, int id)
		{
			string key = guid.ToUpperInvariant() + ":" + id;
			if (!commands.ContainsKey(key))
				commands[key] = new StandInCommandEvents(guid, id);
			return commands[key];
		}
	}

	public class StandInCommandEvents
	{
		private readonly string guid;
		private readonly int id;

		internal StandInCommandEvents(string guid, int id)
		{
			this.guid = guid;
			this.id = id;
		}

		public event _dispCommandEvents_BeforeExecuteEventHandler BeforeExecute;

		internal void Raise()
		{
			bool cancel = false;
			// A cancel a handler sets is dropped and CustomIn and CustomOut are null, so a handler
			// cannot cancel the command as it can in Visual Studio.
			if (BeforeExecute != null)
				BeforeExecute(guid, id, null, null, ref cancel);
		}
	}

	public class StandInBuildEvents
	{
		public event _dispBuildEvents_OnBuildProjConfigDoneEventHandler OnBuildProjConfigDone;

		internal void Raise(string project)
		{
			if (OnBuildProjConfigDone != null)
				OnBuildProjConfigDone(project, "Debug|AnyCPU", "Any CPU", "Debug", true);
		}
	}
}
