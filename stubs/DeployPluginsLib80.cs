// Stand-in for the interop assemblies of Visual Studio's setup (deployment) projects,
// DeployPluginsLib80 and dpplg80, which no package registry serves: the members the wizard calls
// on a setup project's automation object.
using System.Collections;

namespace DeployPluginsLib80
{
	public enum vsdRegisterFile
	{
		vsdrfDoNotRegister = 1
	}

	/// <summary>The automation object (Project.Object) of a setup project.</summary>
	public interface IVsdDeployable
	{
		IVsdPlugInCollection PlugIns { get; }
	}

	public interface IVsdPlugInCollection
	{
		object Item(object index);
	}

	/// <summary>The "File" plug-in: the files the setup project installs.</summary>
	public interface IVsdFilePlugIn
	{
		IVsdCollection Items { get; }
	}

	public interface IVsdCollection : IEnumerable
	{
		void RemoveObject(object item);
	}

	public interface IVsdAssembly
	{
		string DisplayName { get; }
		bool IsDependency { get; }
		bool Exclude { get; set; }
	}

	public interface IVsdFile
	{
		string Name { get; }
		bool IsDependency { get; }
		bool Exclude { get; set; }
		vsdRegisterFile Register { get; set; }
	}
}

namespace dpplg80
{
	/// <summary>The File System editor window of a setup project.</summary>
	public interface IVsdFileSystemEditor
	{
	}
}
