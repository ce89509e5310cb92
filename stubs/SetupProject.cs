// Stand-in for Visual Studio's setup (deployment) project: the .vdproj added to the solution gives
// a project whose Object is an IVsdDeployable. Its "File" plug-in lists the file entries of the
// .vdproj's File section; Exclude, Register and RemoveObject are written back when it is saved.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DeployPluginsLib80;

namespace ObroVik.StandIns
{
	public class StandInSetupProject : StandInProject, IVsdDeployable, IVsdPlugInCollection, IVsdFilePlugIn, IVsdCollection
	{
		private readonly List<string> head = new List<string>();
		private readonly List<Entry> entries = new List<Entry>();
		private readonly List<string> tail = new List<string>();

		internal StandInSetupProject(VisualStudio ide, string fullName) : base(ide, fullName)
		{
			Object = this;
			string[] lines = File.ReadAllLines(fullName);
			int i = 0;
			while (i < lines.Length && lines[i].Trim() != "\"File\"")
				head.Add(lines[i++]);
			if (i < lines.Length)
			{
				head.Add(lines[i++]);
				head.Add(lines[i++]);
			}
			// Each entry is a quoted key followed by a braced block of "Name" = "type:value" lines.
			while (i < lines.Length && lines[i].Trim() != "}")
			{
				List<string> block = new List<string>();
				int depth = 0;
				do
				{
					string line = lines[i++];
					if (line.Trim() == "{") depth++;
					if (line.Trim() == "}") depth--;
					block.Add(line);
				} while (depth > 0 || block.Count < 2);
				entries.Add(block.Exists(l => l.Trim().StartsWith("\"AssemblyAsmDisplayName\"")) ? (Entry)new AssemblyEntry(block) : new FileEntry(block));
			}
			for (; i < lines.Length; i++)
				tail.Add(lines[i]);
		}

		public override void Save(string fileName)
		{
			List<string> lines = new List<string>(head);
			foreach (Entry entry in entries)
				lines.AddRange(entry.Lines);
			lines.AddRange(tail);
			File.WriteAllLines(fileName, lines.ToArray());
		}

		public IVsdPlugInCollection PlugIns { get { return this; } }

		/// <summary>
		/// Only the "File" plug-in is served, and any other name gives null; in Visual Studio a
		/// setup project also has other plug-ins, such as those of its Registry and Custom Actions
		/// editors.
		/// </summary>
		public object Item(object index)
		{
			return VisualStudio.NameIs(index, "File") ? this : null;
		}

		public IVsdCollection Items { get { return this; } }

		public IEnumerator GetEnumerator()
		{
			return entries.ToArray().GetEnumerator();
		}

		public void RemoveObject(object item)
		{
			entries.Remove((Entry)item);
		}

		private abstract class Entry
		{
			public readonly List<string> Lines;

			protected Entry(List<string> lines)
			{
				Lines = lines;
			}

			protected string Get(string name)
			{
				string prefix = "\"" + name + "\" = \"";
				foreach (string line in Lines)
				{
					string text = line.Trim();
					if (text.StartsWith(prefix))
						return text.Substring(text.IndexOf(':', prefix.Length) + 1).TrimEnd('"');
				}
				return null;
			}

			protected void Set(string name, string value)
			{
				string prefix = "\"" + name + "\" = \"";
				for (int i = 0; i < Lines.Count; i++)
				{
					if (Lines[i].Trim().StartsWith(prefix))
					{
						Lines[i] = Lines[i].Substring(0, Lines[i].IndexOf(prefix)) + prefix + value + "\"";
						return;
					}
				}
				Lines.Insert(Lines.Count - 1, "            " + prefix + value + "\"");
			}

			public string Name { get { return Get("TargetName"); } }
			public bool IsDependency { get { return Get("IsDependency") == "TRUE"; } }

			public bool Exclude
			{
				get { return Get("Exclude") == "TRUE"; }
				set { Set("Exclude", value ? "11:TRUE" : "11:FALSE"); }
			}
		}

		private class AssemblyEntry : Entry, IVsdAssembly
		{
			public AssemblyEntry(List<string> lines) : base(lines)
			{
			}

			public string DisplayName { get { return Name; } }
		}

		private class FileEntry : Entry, IVsdFile
		{
			public FileEntry(List<string> lines) : base(lines)
			{
			}

			public vsdRegisterFile Register
			{
				get { return (vsdRegisterFile)Convert.ToInt32(Get("Register")); }
				set { Set("Register", "3:" + (int)value); }
			}
		}
	}
}
