using System;
using System.IO;
using System.Reflection;
using System.Security.Policy;

namespace ObroVik.Prism.VSTO.Wizard
{
	/// <summary>
	/// Runs the uninstall cleanup inside a throwaway AppDomain, so the add-in assembly it loads is
	/// released when that domain is unloaded.
	/// </summary>
	internal class ControlsCleaner
	{
		/// <summary>
		/// Removes the registry entries of the primary output: the Outlook form region values and the add-in key
		/// </summary>
		/// <param name="assemblyfile">An assembly file</param>
		/// <param name="opMode">An operation mode to process</param>
		/// <param name="kind">The VSTO project type for a primary output</param>
		/// <param name="configurationName">The name of the current project configuration</param>
		/// <param name="projectFolder">The project target path</param>
		/// <param name="handle">The handle for an owner window</param>
		/// <param name="useCasPol">Use or not caspol.exe utility</param>
		public static void Execute(string assemblyfile, OBDELIXMode opMode, string kind, string configurationName, string projectFolder, int handle, bool useCasPol)
		{
			Evidence evidence = null;
			AppDomain domain = null;
			string friendlyName = "ADXVSTOReg: " +
				Guid.NewGuid().ToString();
			string file = Path.GetFullPath(assemblyfile);
			PrimaryOutput vstoOutput = null;
			AppDomain thisDomain = null;
			Exception exceptionForRethrow;

			try
			{
				thisDomain = AppDomain.CurrentDomain;
				// Any failed binding in this domain is answered with this wizard assembly, so the
				// proxy type created in the new domain can be resolved here.
				thisDomain.AssemblyResolve += new ResolveEventHandler(ControlsCleaner.AssemblyResolveEventHandler);
				domain = AppDomain.CreateDomain(friendlyName, evidence);
				if (domain == null)
					throw new ApplicationException("Unable to create an instance of the AppDomain class.");

				vstoOutput = domain.CreateInstanceFromAndUnwrap(Assembly.GetAssembly(typeof(PrimaryOutput)).Location,
					typeof(PrimaryOutput).FullName) as PrimaryOutput;

				if (vstoOutput != null)
				{
					vstoOutput.SetHandle(handle);
                    // The callee never throws across the domain boundary; it returns the failure,
                    // which is rethrown here carrying only its message.
                    exceptionForRethrow = vstoOutput.UninstallControls(file, (int)opMode, kind, configurationName, projectFolder, domain, useCasPol);
					if (exceptionForRethrow != null)
						throw exceptionForRethrow;
				}
				else
					throw new ApplicationException("Unable to create proxy for the OBDELIXPrimaryOutput class.");
			}
			finally
			{
				// The handler is removed before the unload, and the unload runs on every path, so
				// a failure still releases the loaded add-in.
				if (thisDomain != null)
					thisDomain.AssemblyResolve -= new ResolveEventHandler(ControlsCleaner.AssemblyResolveEventHandler);
				if (domain != null)
					AppDomain.Unload(domain);
			}
		}

		/// <summary>
		/// Returns this assembly for every requested name; it is hooked only while Execute runs.
		/// </summary>
		public static Assembly AssemblyResolveEventHandler(Object sender, ResolveEventArgs args)
		{ 
			return typeof(ControlsCleaner).Assembly;
		}
	}
}
