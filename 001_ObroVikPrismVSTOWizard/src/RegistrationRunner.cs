/*
 * Runs the primary-output work in a throwaway application domain. Each method creates the domain,
 * builds an OBDELIXPrimaryOutput there through a proxy and passes it the window handle. It then
 * calls one method, rethrows any exception that comes back and finally unloads the domain. Examine
 * also gives the new domain the add-in's folder as its application base.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Policy;

namespace ObroVik.Prism.VSTO.Wizard
{
	internal class RegistrationRunner
	{
		/// <summary>
		/// Registers the primary output in a separate application domain
		/// </summary>
		public static void Execute(string assemblyfile, int handle, OBDELIXMode opMode, bool useCasPol)
		{
			Evidence evidence = null;
			AppDomain domain = null;
			// A fresh Guid makes each domain's friendly name unique.
			string friendlyName = "ADXVSTOReg: " +
				Guid.NewGuid().ToString();
			string file = Path.GetFullPath(assemblyfile);
			OBDELIXPrimaryOutput vstoOutput = null;
			AppDomain thisDomain = null;
			Exception exceptionForRethrow;

			try
			{
                thisDomain = AppDomain.CurrentDomain;
                // The handler is attached before the domain is created and detached in finally.
                // While it is attached, any assembly lookup in this domain that fails gets this
                // wizard assembly.
                thisDomain.AssemblyResolve += new ResolveEventHandler(RegistrationRunner.AssemblyResolveEventHandler);
				domain = AppDomain.CreateDomain(friendlyName, evidence);
				if (domain == null)
					throw new ApplicationException("Unable to create an instance of the AppDomain class.");

				// The type is created from this assembly's own file inside the new domain, and the
				// caller holds only a proxy to it.
				vstoOutput = domain.CreateInstanceFromAndUnwrap(typeof(OBDELIXPrimaryOutput).Assembly.Location,
					typeof(OBDELIXPrimaryOutput).FullName) as OBDELIXPrimaryOutput;
				if (vstoOutput != null)
				{
					vstoOutput.SetHandle(handle);
                    // The remote method returns failures instead of throwing them, so this
                    // rethrows them in the calling domain. Only the message survives.
                    exceptionForRethrow = vstoOutput.RegisterPrimaryOutput(file, (int)opMode, useCasPol);
					if (exceptionForRethrow != null)
						throw exceptionForRethrow;
				}
				else
					throw new ApplicationException("Unable to create proxy for the OBDELIXPrimaryOutput class.");
			}
			finally
			{
				// Unloading the domain releases the add-in assembly loaded inside it. The handler
				// is detached first, so it does not stay attached after the call.
				if (thisDomain != null)
					thisDomain.AssemblyResolve -= new ResolveEventHandler(RegistrationRunner.AssemblyResolveEventHandler);
				if (domain != null)
					AppDomain.Unload(domain);
			}
		}

        /// <summary>
        /// Examine Primary Output
        /// </summary>
        public static void Examine(bool scanDependencies, string assemblyfile, int handle,
			ref string processor, ref string version, ref string publicToken, ref string culture,
            ref string dependencies, ref string appName, ref string publisher, ref int apps)
        {
			Evidence evidence = null;
			AppDomain domain = null;
            string friendlyName = "OBDELIXPublish: " +
                Guid.NewGuid().ToString();
            string file = Path.GetFullPath(assemblyfile);
            OBDELIXPrimaryOutput vstoOutput = null;
            AppDomain thisDomain = null;
            AppDomainSetup domainSetup;
            Exception exceptionForRethrow;

            try
            {
                domainSetup = new AppDomainSetup();
                // ApplicationBase is set to the add-in's folder so that the new domain probes
                // there for the add-in's references.
                domainSetup.ShadowCopyFiles = "false";
                domainSetup.ApplicationBase = Path.GetDirectoryName(assemblyfile);
                thisDomain = AppDomain.CurrentDomain;
                thisDomain.AssemblyResolve += new ResolveEventHandler(RegistrationRunner.AssemblyResolveEventHandler);
                domain = AppDomain.CreateDomain(friendlyName, evidence, domainSetup);
                if (domain == null)
                    throw new ApplicationException("Unable to create an instance of the AppDomain class.");
                
                vstoOutput = domain.CreateInstanceFromAndUnwrap(Assembly.GetAssembly(typeof(OBDELIXPrimaryOutput)).Location,
                    typeof(OBDELIXPrimaryOutput).FullName) as OBDELIXPrimaryOutput;
                if (vstoOutput != null)
                {
                    vstoOutput.SetHandle(handle);
                    exceptionForRethrow = vstoOutput.ExaminePrimaryOutput(scanDependencies, file, ref processor, ref version, ref publicToken, ref culture,
                        ref dependencies, ref appName, ref publisher, ref apps);
                    if (exceptionForRethrow != null)
                        throw exceptionForRethrow;
                }
                else
                    throw new ApplicationException("Unable to create proxy for the OBDELIXPrimaryOutput class.");
            }
            finally
            {
                if (thisDomain != null)
                    thisDomain.AssemblyResolve -= new ResolveEventHandler(RegistrationRunner.AssemblyResolveEventHandler);
                if (domain != null)
                    AppDomain.Unload(domain);
            }
        }

		/// <summary>
		/// Ignores the requested name and always returns this assembly.
		/// </summary>
		public static Assembly AssemblyResolveEventHandler(Object sender, ResolveEventArgs args)
		{
			return typeof(RegistrationRunner).Assembly;
		}
	
	}
}
