using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using Microsoft.Win32;
using ObroVik.StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObroVik.Tests
{
	/// <summary>
	/// A temporary folder; its name is lower case because the deployment program lowercases the
	/// manifest path it is given.
	/// </summary>
	public sealed class TempFolder : IDisposable
	{
		public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "obrovik-" + Guid.NewGuid().ToString("N"));

		public TempFolder()
		{
			Directory.CreateDirectory(Path);
		}

		public string File(string name)
		{
			return System.IO.Path.Combine(Path, name);
		}

		public void Dispose()
		{
			try { Directory.Delete(Path, true); } catch { }
		}
	}

	internal static class Compiler
	{
		/// <summary>
		/// Compiles C# source into a library and returns its path.
		/// </summary>
		public static string Library(string path, string source, params string[] references)
		{
			CompilerParameters parameters = new CompilerParameters(new[] { "System.dll", "System.Windows.Forms.dll" }.Concat(references).ToArray(), path);
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
			Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>().Select(e => e.ToString())));
			return path;
		}
	}

	/// <summary>
	/// A test on the stand-in Visual Studio 2008, with its Tools for Office, the Oxygene package,
	/// the SDK and Outlook 2007 installed, over a temporary folder.
	/// </summary>
	public abstract class StandInTest : IDisposable
	{
		protected readonly TempFolder folder = new TempFolder();
		protected readonly VisualStudio ide = new VisualStudio("9.0");

		protected StandInTest()
		{
			Installation.VisualStudio("9.0", folder.File("sdk"));
			Installation.Office("Outlook", 12);
		}

		/// <summary>A VSTO 3 add-in project file for the Office application, opened in the IDE.</summary>
		protected StandInProject OpenProject(string fileName, string application)
		{
			string file = folder.File(fileName);
			File.WriteAllText(file,
				"<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">\n" +
				"  <PropertyGroup><AssemblyName>MyAddin</AssemblyName><RootNamespace>MyAddin</RootNamespace></PropertyGroup>\n" +
				"  <PropertyGroup Condition=\" '$(Configuration)|$(Platform)' == 'Debug|AnyCPU' \"><OutputPath>.\\bin\\Debug\\</OutputPath></PropertyGroup>\n" +
				"  <ItemGroup><Reference Include=\"Microsoft.Office.Tools.Common.v9.0\" /></ItemGroup>\n" +
				"  <ProjectExtensions><VisualStudio><FlavorProperties GUID=\"{BAA0C2D2-18E2-41B9-852F-F413020CAA33}\">\n" +
				"    <ProjectProperties HostName=\"" + application + "\" OfficeVersion=\"12.0\" ApplicationType=\"" + application + "\" />\n" +
				"    <Host Name=\"" + application + "\"><HostItem Name=\"ThisAddIn\" CanonicalName=\"ThisAddIn\" /></Host>\n" +
				"    <ProjectClient><VSTO_CompatibleProducts><Product Code=\"{XX12XXXX-XXXX-XXXX-X000-X000000FF1CE}\" /></VSTO_CompatibleProducts></ProjectClient>\n" +
				"  </FlavorProperties></VisualStudio></ProjectExtensions>\n" +
				"</Project>\n");
			return ide.Solution.AddFromFile(file, false);
		}

		public void Dispose()
		{
			Registry.ClassesRoot.DeleteSubKeyTree("Outlook.Application", false);
			Registry.ClassesRoot.DeleteSubKeyTree("Excel.Application", false);
			folder.Dispose();
		}
	}
}
