/*
 * Runs an add-in registration inside a temporary AppDomain whose base directory is the manifest's
 * folder, then unloads that domain. Register hooks AssemblyResolve on the current domain, creates
 * an AddinDomainAdapter proxy in the new domain, and calls its Register. A returned exception is
 * rethrown to the caller. The finally block removes the handler and unloads the domain whether or
 * not registration succeeded.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Policy;

namespace ObroVik.Deployment
{
    internal class AssemblyLoader
    {
        public static void Register(string manifestPath, string addinAssembly, string className, int mode, int flags)
        {
            Evidence evidence = null;
            AppDomain addinAppDomain = null;
            // The GUID makes the domain name unique for each call.
            string appDomainName = String.Concat("BrinoTro: ", Guid.NewGuid().ToString());
            AddinDomainAdapter addinDomainAdapter = null;
            AppDomain currentDomain = null;
            try
            {
                AppDomainSetup setup = new AppDomainSetup();
                setup.ShadowCopyFiles = "false";
                // Dependencies of the add-in are probed for in the manifest's folder.
                setup.ApplicationBase = Path.GetDirectoryName(manifestPath);
                currentDomain = AppDomain.CurrentDomain;
                // This handler is subscribed before the proxy is created so that unwrapping it can
                // resolve this assembly.
                currentDomain.AssemblyResolve += AssemblyResolveEventHandler;
                addinAppDomain = AppDomain.CreateDomain(appDomainName, evidence, setup);
                if (addinAppDomain == null) throw new ApplicationException("Unable to create an instance of the AppDomain class.");
                // The adapter is loaded from this assembly's own file. If the unwrapped object is
                // not an AddinDomainAdapter, "as" yields null and the else branch throws.
                addinDomainAdapter = addinAppDomain.CreateInstanceFromAndUnwrap(
                    Assembly.GetAssembly(typeof(AddinDomainAdapter)).Location, typeof(AddinDomainAdapter).FullName) as AddinDomainAdapter;
                if (addinDomainAdapter != null)
                {
                    // Failure comes back as a returned exception rather than a thrown one, and it
                    // is thrown here in the caller's domain.
                    Exception exception = addinDomainAdapter.Register(manifestPath, addinAssembly, className, mode, flags);
                    if (exception != null) throw exception;
                }
                else
                    throw new ApplicationException("Unable to create proxy for the OBDELIXPrimaryOutput class.");
            }
            finally
            {
                if (currentDomain != null)
                    currentDomain.AssemblyResolve -= AssemblyResolveEventHandler;
                // The domain is unloaded even when registration throws, releasing the assemblies
                // loaded into it.
                if (addinAppDomain != null)
                    AppDomain.Unload(addinAppDomain);
            }
        }

        public static Assembly AssemblyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            // A request for this loader's own assembly is answered with it, so the adapter type
            // created in the child domain unwraps as the same type here; others are left alone.
            if (new AssemblyName(args.Name).Name == typeof(AssemblyLoader).Assembly.GetName().Name)
                return typeof(AssemblyLoader).Assembly;
            return null;
        }
    }
}
