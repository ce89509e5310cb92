/*
 * Registers and unregisters a COM add-in by writing and deleting Windows registry keys through the
 * OBDELIXRegistry wrapper. Register loads the add-in assembly, builds the named class, asks it by
 * reflection for a module type and creates that as a Component. From the Component it reads the
 * ProgID and settings, then either writes or removes the CLSID, ProgID and per-host-application
 * keys, and can then run a click-once action on matching types. RegisterAssembly and
 * UnregisterAssembly walk the exported, COM-visible, constructible types and route each one to a
 * COM-import or a managed-type writer and to any static ComRegisterFunction or
 * ComUnregisterFunction. The helpers share rootKey, which the constructor opens on the per-user
 * classes root and which ClickOnceRegisterForComInterop closes in its finally block.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Text;
using System.Security.Policy;
using System.Windows.Forms;
using System.ComponentModel;

#pragma warning disable 1591

namespace ObroVik.Deployment
{
    #region Deployment add-in
    /// <summary>
    ///   Registers and unregisters an add-in.
    /// </summary>
    internal class AddinDomainAdapter : MarshalByRefObject
    {
        /// <summary>
        /// Win32 imports. CharSet.Auto makes the marshaller pick the Unicode entry points on
        /// current Windows.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetModuleFileName(IntPtr BaseAddress, StringBuilder sbOutPath, int length);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr GetModuleHandle(string strLibrary);

        #region Members

        /// <summary>
        /// Subkey under rootKey that EnsureManagedCategoryExists creates to hold the managed
        /// category's description.
        /// </summary>
        private const string strComponentCategorySubKey = "Component Categories";
        private const string strDocStringPrefix = "";
        private const string strManagedCategoryDescription = ".NET Category";
        /// <summary>
        /// Category GUID, kept as a registry-formatted string. It names both the Implemented
        /// Categories subkey of each managed CLSID and the category key under Component Categories.
        /// </summary>
        private const string strManagedCategoryGuid = "{62C8FE65-4EBB-45e7-B440-6E39B2CDBF29}";
        /// <summary>
        /// Written as ThreadingModel on every InprocServer32 key that this class gives a default
        /// server value.
        /// </summary>
        private const string strManagedTypeThreadingModel = "Both";
        /// <summary>
        /// Joined to the System folder path to form the InprocServer32 default value for managed
        /// types in RegisterManagedType.
        /// </summary>
        private const string strMsCorEEFileName = "mscoree.dll";
        /// <summary>
        /// Subkey under rootKey under which RegisterValueType and UnregisterValueType keep one GUID
        /// key per value type.
        /// </summary>
        private const string strRecordRootName = "Record";
        /// <summary>
        /// Parsed from the constant once per instance and handed out by GetManagedCategoryGuid.
        /// </summary>
        private Guid s_ManagedCategoryGuid = new Guid(strManagedCategoryGuid);
        /// <summary>
        /// Writable per-user classes root that every private register and unregister helper creates
        /// or opens keys under, whatever the add-in's RegisterForAllUsers setting is.
        /// </summary>
        private OBDELIXRegistry rootKey;
        /// <summary>
        /// Used only to build the string argument for user registration functions. It must end in a
        /// backslash because "CLSID\{...}" is appended to it directly.
        /// </summary>
        private string rootKeyName = string.Empty;
        /// <summary>
        /// When true, each InprocServer32 key gets a subkey named after the assembly version that
        /// repeats the Class, Assembly, RuntimeVersion and CodeBase values. The field starts as
        /// true.
        /// </summary>
        private bool createVersionKey = true;

        #endregion

        #region Constructor

        /// <summary>
        /// rootKeyName and rootKey must describe the same place. Callees receive the name as text,
        /// while this class writes through the opened key.
        /// </summary>
        public AddinDomainAdapter()
        {
            // The trailing backslash is part of the value. CallUserDefinedRegistrationMethod
            // concatenates onto it.
            rootKeyName = @"HKEY_CURRENT_USER\Software\Classes\";
            rootKey = OBDELIXRegistry.CurrentUser.OpenKey(@"Software\Classes", true);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// mode 0 registers and mode 1 unregisters; any other value skips both and goes straight to
        /// the flags step. A positive flags value runs the click-once action afterwards. The method
        /// returns null on success. On any failure it returns a new Exception that carries only the
        /// caught exception's message, so the original type and inner exception are not passed on.
        /// </summary>
        public Exception Register(string manifestPath, string addinAssembly, string className, int mode, int flags)
        {
            Exception exReturn = null;
            Type type = null;
            Component addin = null;
            object obj = null;
            try
            {
                // LoadFrom loads the assembly by path into the current application domain. The
                // same Assembly object is then used for COM registration and for the click-once
                // type scan.
                Assembly assembly = Assembly.LoadFrom(addinAssembly);
                Type type1 = assembly.GetType(className);

                // className must name a type in that assembly that has a parameterless
                // constructor. If GetType finds nothing, CreateInstance receives null and throws,
                // and the catch below turns that into the return value.
                obj = System.Activator.CreateInstance(type1);

                // NonPublic is included, so GetModuleType may be private. The cast with "as"
                // leaves type null when the method returns something that is not a Type.
                type = obj.GetType().InvokeMember("GetModuleType", 
                    BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, obj, null) as Type;
                // The module type must derive from Component. Otherwise addin is null and the next
                // reflection call throws a NullReferenceException, which ends up as the returned
                // exception.
                addin = System.Activator.CreateInstance(type) as Component;
                // Convert.ToString turns a null result into an empty string. An add-in with no
                // ProgID therefore falls through to the ApplicationException at the end of the
                // method.
                string progId = Convert.ToString(addin.GetType().InvokeMember("GetProgID", BindingFlags.InvokeMethod, null, addin, null));
                string addinName = Convert.ToString(addin.GetType().InvokeMember("AddinName", BindingFlags.GetProperty, null, addin, null));
                if (progId != string.Empty)
                {
                    bool registerForAllusers = Convert.ToBoolean(addin.GetType().InvokeMember("RegisterForAllUsers",
                        BindingFlags.GetProperty, null, addin, null));
                    int supportedApps = Convert.ToInt32(addin.GetType().InvokeMember("SupportedApps",
                        BindingFlags.GetProperty, null, addin, null));

                    // Format "B" gives the braced registry form, and upper-casing it keeps it
                    // consistent with the CLSID keys that RegisterAssembly writes in upper case.
                    string strGuid = addin.GetType().GUID.ToString("B").ToUpper();
                    string strSecurityUrl;

                    try
                    {
                        // The policy key is the GUID and the ProgID joined by a single space, the
                        // same string the add step builds later. Whatever policy is found under it
                        // is removed first, and any failure is swallowed so that both registering
                        // and unregistering carry on.
                        strSecurityUrl = strGuid + " " + progId;
                        CaspolSecurityPolicyCreator.RemoveSecurityPolicy(registerForAllusers, strSecurityUrl);
                    }
                    catch
                    {
                    }
                    // The flags step after the switch runs for every mode, including values other
                    // than 0 and 1.
                    switch (mode)
                    {
                        case 0:
                            // RegisterAssembly always writes under rootKey, the per-user root.
                            // When the add-in type's CLSID is among the keys it writes, the
                            // per-user branch below then replaces its InprocServer32 default value
                            // with the loader path.
                            RegisterAssembly(assembly, AssemblyRegistrationFlags.SetCodeBase);
                            if (registerForAllusers)
                            {
                                // Machine-wide branch, writing under ClassesRoot. If CLSID cannot
                                // be opened for writing, CurrentKey is null and the whole class
                                // registration is skipped without an error; the host keys and
                                // security policy below are still written.
                                using (OBDELIXRegistry keyClsId = OBDELIXRegistry.ClassesRoot.OpenKey("CLSID", true))
                                {
                                    if (keyClsId.CurrentKey != null)
                                    {
                                        using (OBDELIXRegistry keyGuid = OBDELIXRegistry.CreateSubKey(keyClsId, strGuid))
                                        {
                                            if (keyGuid.CurrentKey != null)
                                            {
                                                // The CLSID key's default value is the ProgID, and
                                                // the ProgID key created below points back with its
                                                // own CLSID subkey, so each name leads to the other.
                                                keyGuid.CurrentKey.SetValue(string.Empty, progId);
                                                using (OBDELIXRegistry keyInprocServer32 = OBDELIXRegistry.CreateSubKey(keyGuid, "InprocServer32"))
                                                {
                                                    if (keyInprocServer32.CurrentKey != null)
                                                    {
                                                        // The in-process server is the loader returned by
                                                        // Globals, not mscoree.dll. The manifest path is
                                                        // split so that "dir\addin.manifest" gives
                                                        // ManifestLocation "dir" and ManifestName
                                                        // "addin.manifest".
                                                        keyInprocServer32.CurrentKey.SetValue(string.Empty, Globals.GetVSTOLoaderPath());
                                                        keyInprocServer32.CurrentKey.SetValue("ThreadingModel", strManagedTypeThreadingModel);

                                                        keyInprocServer32.CurrentKey.SetValue("ManifestLocation", Path.GetDirectoryName(manifestPath));
                                                        keyInprocServer32.CurrentKey.SetValue("ManifestName", Path.GetFileName(manifestPath));
                                                    }
                                                }
                                                using (OBDELIXRegistry keyProgId = OBDELIXRegistry.CreateSubKey(keyGuid, "ProgId"))
                                                {
                                                    if (keyProgId.CurrentKey != null)
                                                    {
                                                        keyProgId.CurrentKey.SetValue(string.Empty, progId);
                                                    }
                                                }
                                                // Created with no values. Only the presence of the
                                                // key is recorded.
                                                using (OBDELIXRegistry keyProgrammable = OBDELIXRegistry.CreateSubKey(keyGuid, "Programmable"))
                                                {
                                                }
                                                // The version-independent ProgID is the same string
                                                // as the ProgID, because no versioned ProgID is
                                                // produced here.
                                                using (OBDELIXRegistry keyVersionIndependent = OBDELIXRegistry.CreateSubKey(keyGuid, "VersionIndependentProgID"))
                                                {
                                                    if (keyVersionIndependent.CurrentKey != null)
                                                    {
                                                        keyVersionIndependent.CurrentKey.SetValue(string.Empty, progId);
                                                    }
                                                }
                                            }
                                        }
                                        // The ProgID key is created first and then reopened for
                                        // writing so that its CLSID subkey can be added under it.
                                        using (OBDELIXRegistry keyIndependent = OBDELIXRegistry.ClassesRoot.CreateKey(progId))
                                        {
                                            if (keyIndependent.CurrentKey != null)
                                            {
                                                keyIndependent.CurrentKey.SetValue(string.Empty, progId);
                                            }
                                        }
                                        using (OBDELIXRegistry keyProgId = OBDELIXRegistry.ClassesRoot.OpenKey(progId, true))
                                        {
                                            if (keyProgId.CurrentKey != null)
                                            {
                                                using (OBDELIXRegistry keyClsidIndependent = OBDELIXRegistry.CreateSubKey(keyProgId, "CLSID"))
                                                {
                                                    if (keyClsidIndependent.CurrentKey != null)
                                                    {
                                                        keyClsidIndependent.CurrentKey.SetValue(string.Empty, strGuid);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Per-user branch. CreateKey with the full path creates any
                                // missing intermediate keys such as CLSID.
                                using (OBDELIXRegistry keyClsId = OBDELIXRegistry.CurrentUser.CreateKey(@"Software\Classes\CLSID\" + strGuid))
                                {
                                    if (keyClsId.CurrentKey != null)
                                    {
                                        keyClsId.CurrentKey.SetValue(string.Empty, progId);
                                        using (OBDELIXRegistry keyInprocServer32 = OBDELIXRegistry.CreateSubKey(keyClsId, "InprocServer32"))
                                        {
                                            if (keyInprocServer32.CurrentKey != null)
                                            {
                                                keyInprocServer32.CurrentKey.SetValue(string.Empty, Globals.GetVSTOLoaderPath());
                                                keyInprocServer32.CurrentKey.SetValue("ThreadingModel", strManagedTypeThreadingModel);

                                                keyInprocServer32.CurrentKey.SetValue("ManifestLocation", Path.GetDirectoryName(manifestPath));
                                                keyInprocServer32.CurrentKey.SetValue("ManifestName", Path.GetFileName(manifestPath));
                                            }
                                        }
                                        using (OBDELIXRegistry keyProgId = OBDELIXRegistry.CreateSubKey(keyClsId, "ProgId"))
                                        {
                                            if (keyProgId.CurrentKey != null)
                                            {
                                                keyProgId.CurrentKey.SetValue(string.Empty, progId);
                                            }
                                        }
                                        using (OBDELIXRegistry keyProgrammable = OBDELIXRegistry.CreateSubKey(keyClsId, "Programmable"))
                                        {
                                        }
                                        using (OBDELIXRegistry keyVersionIndependent = OBDELIXRegistry.CreateSubKey(keyClsId, "VersionIndependentProgID"))
                                        {
                                            if (keyVersionIndependent.CurrentKey != null)
                                            {
                                                keyVersionIndependent.CurrentKey.SetValue(string.Empty, progId);
                                            }
                                        }
                                    }
                                }
                                // Mirrors the machine branch under HKCU\Software\Classes: the
                                // ProgID key with itself as its default value, then a CLSID subkey
                                // holding the braced GUID.
                                using (OBDELIXRegistry keyClasses = OBDELIXRegistry.CurrentUser.OpenKey(@"Software\Classes", true))
                                {
                                    if (keyClasses.CurrentKey != null)
                                    {
                                        using (OBDELIXRegistry keyProgId = OBDELIXRegistry.CreateSubKey(keyClasses, progId))
                                        {
                                            if (keyProgId.CurrentKey != null)
                                            {
                                                keyProgId.CurrentKey.SetValue(string.Empty, progId);
                                            }
                                        }
                                    }
                                }
                                using (OBDELIXRegistry keyProgId = OBDELIXRegistry.CurrentUser.OpenKey(@"Software\Classes\" + progId, true))
                                {
                                    if (keyProgId.CurrentKey != null)
                                    {
                                        using (OBDELIXRegistry keyClsidIndependent = OBDELIXRegistry.CreateSubKey(keyProgId, "CLSID"))
                                        {
                                            if (keyClsidIndependent.CurrentKey != null)
                                            {
                                                keyClsidIndependent.CurrentKey.SetValue(string.Empty, strGuid);
                                            }
                                        }
                                    }
                                }
                            }
                            // The URL string is built again from the same parts as the removal
                            // step, so the policy that is added is the one a later removal looks
                            // for. The code group names come from addinName and the assembly file:
                            // "Foo.dll" gives the name "Foo" and the group "Foo.dll - code
                            // group.".
                            strSecurityUrl = strGuid + " " + progId;
                            CaspolSecurityPolicyCreator.AddSecurityPolicy(addin, registerForAllusers,
                                strSecurityUrl, addinName + " - code group.", addinAssembly, Path.GetFileNameWithoutExtension(addinAssembly),
                                Path.GetFileName(addinAssembly) + " - code group.");

                            string strDescription = Convert.ToString(addin.GetType().InvokeMember("Description",
                                BindingFlags.GetProperty, null, addin, null));
                            int loadBehavior = Convert.ToInt32(addin.GetType().InvokeMember("LoadBehavior",
                                BindingFlags.GetProperty, null, addin, null));
                            // i takes the values 1, 2, 4 … 1024, which is eleven single-bit
                            // values, each cast to OBDELIXOfficeHostApp. A host gets keys only
                            // when its bit is set in SupportedApps and Globals reports it as
                            // installed. For example, SupportedApps 5 selects only the hosts for
                            // bits 1 and 4.
                            for (int i = 1; i <= 0x400; i *= 2)
                            {
                                if (((supportedApps & i) == i) && Globals.IsHostAppInstalled((OBDELIXOfficeHostApp)i))
                                {
                                    // Each host's per-user write is wrapped on its own, so a
                                    // failure for one host is ignored and the loop moves on to the
                                    // next.
                                    try
                                    {
                                        using (OBDELIXRegistry key = OBDELIXRegistry.CurrentUser.CreateKey(Globals.GetRegKey((OBDELIXOfficeHostApp)i, progId)))
                                        {
                                            if (key.CurrentKey != null)
                                            {
                                                // FriendlyName falls back to the add-in's runtime
                                                // type name when AddinName is empty.
                                                key.CurrentKey.SetValue("FriendlyName", (addinName != string.Empty ? addinName : addin.GetType().Name));
                                                key.CurrentKey.SetValue("Description", strDescription);
                                                // OBDELIXStartMode is written only to the per-user key;
                                                // the machine key gets the other values without it.
                                                key.CurrentKey.SetValue("OBDELIXStartMode", "FIRSTSTART");
                                                key.CurrentKey.SetValue("LoadBehavior", loadBehavior);
                                                key.CurrentKey.SetValue("CommandLineSafe", 1);
                                                key.CurrentKey.SetValue("Manifest", manifestPath);
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    // For all-users add-ins the machine key is written in addition
                                    // to the per-user key, not instead of it.
                                    if (registerForAllusers)
                                    {
                                        try
                                        {
                                            using (OBDELIXRegistry key = OBDELIXRegistry.LocalMachine.CreateKey(Globals.GetRegKey((OBDELIXOfficeHostApp)i, progId)))
                                            {
                                                if (key.CurrentKey != null)
                                                {
                                                    key.CurrentKey.SetValue("FriendlyName", (addinName != string.Empty ? addinName : addin.GetType().Name));
                                                    key.CurrentKey.SetValue("Description", strDescription);
                                                    key.CurrentKey.SetValue("LoadBehavior", loadBehavior);
                                                    key.CurrentKey.SetValue("CommandLineSafe", 1);
                                                    key.CurrentKey.SetValue("Manifest", manifestPath);
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                            break;
                        // Removal checks every installed host and ignores SupportedApps, so keys
                        // are also removed for hosts whose bit is not set in the current value.
                        case 1:
                            try
                            {
                                for (int i = 1; i <= 0x400; i *= 2)
                                {
                                    if (Globals.IsHostAppInstalled((OBDELIXOfficeHostApp)i))
                                    {
                                        try
                                        {
                                            // The add-in's own key is opened read-only only to
                                            // test that it exists. It is closed before its parent
                                            // key, taken from GetRegKey with an empty ProgID, is
                                            // opened for writing to delete the whole subtree.
                                            using (OBDELIXRegistry key = OBDELIXRegistry.CurrentUser.OpenKey(Globals.GetRegKey((OBDELIXOfficeHostApp)i, progId), false))
                                            {
                                                if (key.CurrentKey != null)
                                                {
                                                    key.CurrentKey.Close();
                                                    using (OBDELIXRegistry keyApp = OBDELIXRegistry.CurrentUser.OpenKey(Globals.GetRegKey((OBDELIXOfficeHostApp)i, ""), true))
                                                    {
                                                        if (keyApp.CurrentKey != null)
                                                        {
                                                            keyApp.CurrentKey.DeleteSubKeyTree(progId);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }
                                        // Machine-level host keys are removed only for all-users
                                        // add-ins, each inside its own try so that failures are
                                        // ignored.
                                        if (registerForAllusers)
                                        {
                                            try
                                            {
                                                using (OBDELIXRegistry key = OBDELIXRegistry.LocalMachine.OpenKey(Globals.GetRegKey((OBDELIXOfficeHostApp)i, progId), false))
                                                {
                                                    if (key.CurrentKey != null)
                                                    {
                                                        key.CurrentKey.Close();
                                                        using (OBDELIXRegistry keyApp = OBDELIXRegistry.LocalMachine.OpenKey(Globals.GetRegKey((OBDELIXOfficeHostApp)i, ""), true))
                                                        {
                                                            if (keyApp.CurrentKey != null)
                                                            {
                                                                keyApp.CurrentKey.DeleteSubKeyTree(progId);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                }

                                // The class keys are removed from the same root they were written
                                // to. DeleteSubKeyTree throws when a key is missing, and that is
                                // swallowed, so unregistering something already gone is not an
                                // error.
                                if (registerForAllusers)
                                {
                                    using (OBDELIXRegistry keyClsId = OBDELIXRegistry.ClassesRoot.OpenKey("CLSID", true))
                                    {
                                        if (keyClsId.CurrentKey != null)
                                        {
                                            try
                                            {
                                                keyClsId.CurrentKey.DeleteSubKeyTree(strGuid);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                    using (OBDELIXRegistry keyProgId = OBDELIXRegistry.ClassesRoot)
                                    {
                                        if (keyProgId.CurrentKey != null)
                                        {
                                            try
                                            {
                                                keyProgId.CurrentKey.DeleteSubKeyTree(progId);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    using (OBDELIXRegistry keyClsId = OBDELIXRegistry.CurrentUser.OpenKey(@"Software\Classes\CLSID", true))
                                    {
                                        if (keyClsId.CurrentKey != null)
                                        {
                                            try
                                            {
                                                keyClsId.CurrentKey.DeleteSubKeyTree(strGuid);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                    using (OBDELIXRegistry keyProgId = OBDELIXRegistry.CurrentUser.OpenKey(@"Software\Classes", true))
                                    {
                                        if (keyProgId.CurrentKey != null)
                                        {
                                            try
                                            {
                                                keyProgId.CurrentKey.DeleteSubKeyTree(progId);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                }
                                
                                // Runs after the manual keys are gone. It calls any
                                // ComUnregisterFunction and removes the entries RegisterAssembly
                                // made under the per-user rootKey.
                                UnregisterAssembly(assembly);
                            }
                            finally
                            {
                                // Runs even when the removals throw. An exception from
                                // UninstallControls replaces any earlier one and reaches the outer
                                // catch.
                                addin.GetType().InvokeMember("UninstallControls", BindingFlags.InvokeMethod, null, addin, null);
                            }
                            break;
                    }
                    // Every class in the assembly, public or not, whose direct base type name
                    // contains "OBDELIXClickOnceModule" according to Globals.IndexOfOBDELIXString,
                    // is created and passed flags through DoClickOnceAction. Only the immediate
                    // base is checked, not deeper ancestors.
                    if (flags > 0)
                    {
                        object instance = null;
                        object[] args = new object[1] {flags};
                        
                        Type[] types = assembly.GetTypes();
                        for (int i = 0; i < types.Length; i++)
                        {
                            Type t = types[i];
                            if (t.IsClass && t.BaseType != null)
                            {
                                string name = t.BaseType.Name;
                                
                                if (Globals.IndexOfOBDELIXString(name, "OBDELIXClickOnceModule") >= 0)
                                {
                                    // The lookup covers only non-public instance methods, ignoring
                                    // case. A public DoClickOnceAction is not found, and that type
                                    // is then skipped.
                                    MethodInfo coMethod = types[i].BaseType.GetMethod("DoClickOnceAction", BindingFlags.IgnoreCase | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.InvokeMethod);
                                    if (coMethod != null)
                                    {
                                        try
                                        {
                                            instance = System.Activator.CreateInstance(types[i]);
                                            if (instance != null)
                                            {
                                                coMethod.Invoke(instance, args);
                                            }
                                        }
                                        finally
                                        {
                                            // Dispose is called by reflection in a finally block,
                                            // so the created module is disposed even when
                                            // DoClickOnceAction throws.
                                            if (instance != null)
                                            {
                                                instance.GetType().InvokeMember("Dispose", BindingFlags.InvokeMethod, null, instance, null);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Thrown inside the try, so it comes back to the caller as the returned
                    // exception rather than escaping.
                    throw new ApplicationException("The '" + addinName + "' add-in doesn't have the ProgID.");
                }
            }
            catch (Exception ex)
            {
                exReturn = new Exception(ex.Message);
            }
            finally
            {
                // The Component is disposed on every path once it exists, success or failure.
                if (addin != null)
                {
                    addin.Dispose();
                }
            }
            return exReturn;
        }

        /// <summary>
        /// Registers or unregisters an assembly given by path when dllType matches "assembly"
        /// according to Globals.CompareOBDELIXStrings. It returns true on success, and also when
        /// dllType matches neither branch. On failure, closeProgress is raised first. Then either
        /// the error dialog is shown and false is returned, or an ApplicationException wrapping the
        /// error is thrown.
        /// </summary>
        public bool ClickOnceRegisterForComInterop(bool register, string dllType, string dllPath, bool showExceptions, EventHandler closeProgress)
        {
            Assembly assembly = null;
            AppDomain appDomain = null;
            try
            {
                if (Globals.CompareOBDELIXStrings(dllType, "assembly"))
                {
                    appDomain = AppDomain.CurrentDomain;
                    // The resolve handler is attached only for the time the assembly is loaded and
                    // registered. The finally block detaches it.
                    appDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolveEventHandler);
                    assembly = Assembly.LoadFrom(dllPath);
                    if (register)
                    {
                        RegisterAssembly(assembly, AssemblyRegistrationFlags.SetCodeBase);
                    }
                    else
                    {
                        UnregisterAssembly(assembly);
                    }
                }
                else if (Globals.CompareOBDELIXStrings(dllType, "dll"))
                {

                }

            }
            catch (Exception ex)
            {
                if (closeProgress != null)
                {
                    closeProgress(this, EventArgs.Empty);
                }
                if (showExceptions)
                {
                    DoError(this, ex);
                }
                else
                {
                    throw new ApplicationException(ex.Message, ex);
                }
                return false;
            }
            finally
            {
                if (appDomain != null)
                {
                    // Removing it with a new delegate instance works because delegates compare
                    // equal when they point to the same method and target, and this handler is
                    // static.
                    appDomain.AssemblyResolve -= new ResolveEventHandler(AssemblyResolveEventHandler);
                }
                // The finally block closes the key held by rootKey on every path, so this call
                // ends rootKey's use for this instance.
                if (rootKey != null && rootKey.CurrentKey != null)
                {
                    rootKey.CurrentKey.Close();
                }
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Returning null tells the runtime that this handler cannot supply the requested assembly,
        /// so resolution goes on as if no handler were attached.
        /// </summary>
        public static Assembly AssemblyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            return null;
        }

        #region Private methods

        /// <summary>
        /// The message starts with the sender's full type name. When called with this, it reads
        /// "ObroVik.Deployment.AddinDomainAdapter error: the setup has fired an exception. ".
        /// </summary>
        private void DoError(object sender, Exception e)
        {
            const string sDetail = "The add-in registration fails. See 'Details' section to get more detailed information about the error.";
            string sMessage = string.Format("{0} error: the setup has fired an exception. ", sender.GetType().FullName);
            OBDELIXExceptionManager.ShowDialog(sMessage, sDetail, e, MessageBoxButtons.OK, MessageBoxIcon.Hand, OBDELIXExceptionManager.UserErrorDefaultButton.Default);
        }

        /// <summary>
        /// Searches the type and then each base type for a method marked with the register or
        /// unregister attribute, and invokes the first acceptable one. Once one is found in a type,
        /// the search does not go on to the bases. A marked method must be static, return void and
        /// take a single string or Type, or an InvalidOperationException is thrown. A second marked
        /// method found while scanning the same type throws the "multiple" error.
        /// </summary>
        private void CallUserDefinedRegistrationMethod(Type type, bool bRegister)
        {
            Type registeredType = type;
            bool handled = false;
            Type attributeType;
            if (bRegister)
            {
                attributeType = typeof(ComRegisterFunctionAttribute);
            }
            else
            {
                attributeType = typeof(ComUnregisterFunctionAttribute);
            }

            while (!handled && type != null)
            {
                // Without DeclaredOnly, this call also returns inherited public and protected
                // instance methods. A marked instance method on a base class therefore raises the
                // non-static error while the derived type is being scanned.
                MethodInfo[] methods = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public);
                int count = methods.Length;
                for (int i = 0; i < count; i++)
                {
                    MethodInfo method = methods[i];
                    if (method.GetCustomAttributes(attributeType, true).Length > 0)
                    {
                        if (!method.IsStatic)
                        {
                            if (bRegister)
                            {
                                throw new InvalidOperationException("Invalid operation (non static ComRegisterFunction).");
                            }
                            else
                            {
                                throw new InvalidOperationException("Invalid operation (non static ComUnregisterFunction).");
                            }
                        }

                        ParameterInfo[] parameters = method.GetParameters();
                        // Example: a marked static method returning int, or one taking (string,
                        // int), fails this check and throws the signature error.
                        if (method.ReturnType != typeof(void) || parameters == null || parameters.Length != 1 || (parameters[0].ParameterType != typeof(string) && (parameters[0].ParameterType != typeof (Type))))
                        {
                            if (bRegister)
                            {
                                throw new InvalidOperationException("Invalid operation (invalid ComRegisterFunction signature).");
                            }
                            else
                            {
                                throw new InvalidOperationException("Invalid operation (invalid ComUnregisterFunction signature).");
                            }
                        }

                        // handled is still false for the first match. A second match in the same
                        // scan reaches this check and throws.
                        if (handled)
                        {
                            if (bRegister)
                            {
                                throw new InvalidOperationException("Invalid operation (multiple ComRegisterFunctions).");
                            }
                            else
                            {
                                throw new InvalidOperationException("Invalid operation (multiple ComUnregisterFunctions).");
                            }
                        }

                        object[] arguments = new object[1];
                        if (parameters[0].ParameterType == typeof(string))
                        {
                            // The string argument is rootKeyName + "CLSID\{GUID}", for example
                            // "HKEY_CURRENT_USER\Software\Classes\CLSID\{...}". The GUID and the
                            // Type argument both belong to the type passed in, even when the
                            // method was found on one of its bases.
                            Guid registeredTypeGuid = Marshal.GenerateGuidForType(registeredType);
                            arguments[0] = string.Concat(rootKeyName, @"CLSID\{", registeredTypeGuid.ToString().ToUpper(CultureInfo.InvariantCulture), "}");
                        }
                        else
                        {
                            arguments[0] = registeredType;
                        }

                        method.Invoke(null, arguments);
                        handled = true;
                    }
                }
                // Moves up the hierarchy. The loop ends after System.Object, whose BaseType is
                // null.
                type = type.BaseType;
            }
        }

        /// <summary>
        /// Creates Component Categories\{category GUID} under rootKey and sets value "0" to the
        /// category description. Repeat calls rewrite the same value, so calling it once per
        /// registered type is harmless.
        /// </summary>
        private void EnsureManagedCategoryExists()
        {
            using (OBDELIXRegistry key1 = OBDELIXRegistry.CreateSubKey(rootKey, strComponentCategorySubKey))
            {
                if (key1.CurrentKey != null)
                {
                    using (OBDELIXRegistry key2 = OBDELIXRegistry.CreateSubKey(key1, strManagedCategoryGuid))
                    {
                        if (key2.CurrentKey != null)
                        {
                            key2.CurrentKey.SetValue("0", strManagedCategoryDescription);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first type in the chain, starting with the type itself, that is marked as
        /// imported, or null when there is none.
        /// </summary>
        private Type GetBaseComImportType(Type type)
        {
            while (type != null && !type.IsImport)
            {
                type = type.BaseType;
            }
            return type;
        }

        public Guid GetManagedCategoryGuid()
        {
            return s_ManagedCategoryGuid;
        }
        
        /// <summary>
        /// Marshal.GenerateProgIdForType returns the ProgIdAttribute value when one is present,
        /// otherwise the namespace-qualified type name. An empty attribute value yields an empty
        /// string, which makes the callers skip the ProgID keys.
        /// </summary>
        public string GetProgIdForType(Type type)
        {
            return Marshal.GenerateProgIdForType(type);
        }

        /// <summary>
        /// Starts from exported types only, that is types visible outside the assembly, and keeps
        /// those that pass TypeRequiresRegistration in their original order.
        /// </summary>
        public Type[] GetRegistrableTypesInAssembly(Assembly assembly)
        {
            Type[] types = assembly.GetExportedTypes();
            int length = types.Length;
            ArrayList list = new ArrayList();
            for (int i = 0; i < length; i++)
            {
                Type t = types[i];
                if (TypeRequiresRegistration(t))
                {
                    list.Add(t);
                }
            }
            Type[] array = new Type[list.Count];
            list.CopyTo(array);
            return array;
        }

        /// <summary>
        /// Value types pass the filter but are not written here; only the user registration
        /// function runs for them. For every other type the registry keys are written before that
        /// function runs, and UnregisterAssembly uses the reverse order. The method returns false
        /// only when no type qualified, and reports no per-type result.
        /// </summary>
        public bool RegisterAssembly(Assembly assembly, AssemblyRegistrationFlags flags)
        {
            string assemblyName = assembly.FullName;
            if (assemblyName == null)
            {
                throw new InvalidOperationException("Invalid operation (no assembly name).");
            }
            string assemblyFileVersion = assembly.GetName().Version.ToString();
            string imageRuntimeVersion = assembly.ImageRuntimeVersion;
            string assemblyCodeBase = null;
            // A code base is required only when SetCodeBase is requested. Otherwise it stays null,
            // and the writers then leave out the CodeBase values.
            if ((flags & AssemblyRegistrationFlags.SetCodeBase) != AssemblyRegistrationFlags.None)
            {
                assemblyCodeBase = assembly.CodeBase;
                if (assemblyCodeBase == null)
                {
                    throw new InvalidOperationException("Invalid operation (no assembly CodeBase).");
                }
            }
            Type[] registrableTypesInAssembly = GetRegistrableTypesInAssembly(assembly);
            int length = registrableTypesInAssembly.Length;
            for (int i = 0; i < length; i++)
            {
                Type t = registrableTypesInAssembly[i];
                if (!t.IsValueType)
                {
                    if (TypeRepresentsComType(t))
                    {
                        RegisterComImportedType(t, assemblyName, assemblyFileVersion, assemblyCodeBase, imageRuntimeVersion);
                    }
                    else
                    {
                        RegisterManagedType(t, assemblyName, assemblyFileVersion, assemblyCodeBase, imageRuntimeVersion);
                    }
                }

                CallUserDefinedRegistrationMethod(t, true);
            }
            if (registrableTypesInAssembly.Length == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes CLSID\{GUID}\InprocServer32 under rootKey with Class, Assembly, RuntimeVersion
        /// and, when given, CodeBase. The default value and ThreadingModel are not touched, so any
        /// server entry already there is kept.
        /// </summary>
        private void RegisterComImportedType(Type type, string strAsmName, string strAsmVersion, string strAsmCodeBase, string strRuntimeVersion)
        {
            Guid comRegisterableTypeGuid = Marshal.GenerateGuidForType(type);
            // Guid.ToString() has no braces. It is upper-cased with the invariant culture and
            // wrapped in braces, giving the same shape as the "B" format used in Register.
            string strRegTypeGuid = string.Concat("{", comRegisterableTypeGuid.ToString().ToUpper(CultureInfo.InvariantCulture), "}");

            using (OBDELIXRegistry keyClsId = OBDELIXRegistry.CreateSubKey(rootKey, "CLSID"))
            {
                if (keyClsId.CurrentKey != null)
                {
                    using (OBDELIXRegistry keyGuid = OBDELIXRegistry.CreateSubKey(keyClsId, strRegTypeGuid))
                    {
                        if (keyGuid.CurrentKey != null)
                        {
                            using (OBDELIXRegistry keyInProcServer32 = OBDELIXRegistry.CreateSubKey(keyGuid, "InprocServer32"))
                            {
                                if (keyInProcServer32.CurrentKey != null)
                                {
                                    keyInProcServer32.CurrentKey.SetValue("Class", type.FullName);
                                    keyInProcServer32.CurrentKey.SetValue("Assembly", strAsmName);
                                    keyInProcServer32.CurrentKey.SetValue("RuntimeVersion", strRuntimeVersion);

                                    if (strAsmCodeBase != null)
                                    {
                                        keyInProcServer32.CurrentKey.SetValue("CodeBase", strAsmCodeBase);
                                    }

                                    // add the version-specific values
                                    if (createVersionKey)
                                    {
                                        using (OBDELIXRegistry keyVersion = OBDELIXRegistry.CreateSubKey(keyInProcServer32, strAsmVersion))
                                        {
                                            if (keyVersion.CurrentKey != null)
                                            {
                                                keyVersion.CurrentKey.SetValue("Class", type.FullName);
                                                keyVersion.CurrentKey.SetValue("Assembly", strAsmName);
                                                keyVersion.CurrentKey.SetValue("RuntimeVersion", strRuntimeVersion);
                                                if (strAsmCodeBase != null)
                                                {
                                                    keyVersion.CurrentKey.SetValue("CodeBase", strAsmCodeBase);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes, under rootKey, a ProgID key whose CLSID subkey holds the GUID. It also writes a
        /// CLSID\{GUID} key whose default value is the type name, with mscoree.dll as its
        /// in-process server, a ProgId subkey and the managed category under Implemented
        /// Categories. ProgID keys are skipped when GetProgIdForType returns an empty string.
        /// </summary>
        private void RegisterManagedType(Type type, string strAsmName, string strAsmVersion, string strAsmCodeBase, string strRuntimeVersion)
        {
            string strTypeName = strDocStringPrefix + type.FullName;
            Guid typeGuid = Marshal.GenerateGuidForType(type);
            string strTypeGuid = string.Concat("{", typeGuid.ToString().ToUpper(CultureInfo.InvariantCulture), "}");
            string strProgId = GetProgIdForType(type);
            if (strProgId != string.Empty)
            {
                using (OBDELIXRegistry keyProgId2 = OBDELIXRegistry.CreateSubKey(rootKey, strProgId))
                {
                    if (keyProgId2.CurrentKey != null)
                    {
                        keyProgId2.CurrentKey.SetValue("", strTypeName);

                        using (OBDELIXRegistry keyClsId3 = OBDELIXRegistry.CreateSubKey(keyProgId2, "CLSID"))
                        {
                            if (keyClsId3.CurrentKey != null)
                            {
                                keyClsId3.CurrentKey.SetValue("", strTypeGuid);
                            }
                        }
                    }
                }
            }
            using (OBDELIXRegistry keyClsId = OBDELIXRegistry.CreateSubKey(rootKey, "CLSID"))
            {
                if (keyClsId.CurrentKey != null)
                {
                    using (OBDELIXRegistry keyGuid = OBDELIXRegistry.CreateSubKey(keyClsId, strTypeGuid))
                    {
                        if (keyGuid.CurrentKey != null)
                        {
                            keyGuid.CurrentKey.SetValue("", strTypeName);

                            using (OBDELIXRegistry keyInprocServer32 = OBDELIXRegistry.CreateSubKey(keyGuid, "InprocServer32"))
                            {
                                if (keyInprocServer32.CurrentKey != null)
                                {
                                    // The server path is the System folder joined with
                                    // mscoree.dll, so COM loads the runtime shim, which reads
                                    // Class, Assembly and CodeBase to locate the managed type.
                                    keyInprocServer32.CurrentKey.SetValue("", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), strMsCorEEFileName));
                                    keyInprocServer32.CurrentKey.SetValue("ThreadingModel", strManagedTypeThreadingModel);
                                    keyInprocServer32.CurrentKey.SetValue("Class", type.FullName);
                                    keyInprocServer32.CurrentKey.SetValue("Assembly", strAsmName);
                                    keyInprocServer32.CurrentKey.SetValue("RuntimeVersion", strRuntimeVersion);

                                    if (strAsmCodeBase != null)
                                    {
                                        keyInprocServer32.CurrentKey.SetValue("CodeBase", strAsmCodeBase);
                                    }

                                    // add the version-specific values
                                    if (createVersionKey)
                                    {
                                        using (OBDELIXRegistry keyVersion = OBDELIXRegistry.CreateSubKey(keyInprocServer32, strAsmVersion))
                                        {
                                            if (keyVersion.CurrentKey != null)
                                            {
                                                keyVersion.CurrentKey.SetValue("Class", type.FullName);
                                                keyVersion.CurrentKey.SetValue("Assembly", strAsmName);
                                                keyVersion.CurrentKey.SetValue("RuntimeVersion", strRuntimeVersion);
                                                if (strAsmCodeBase != null)
                                                {
                                                    keyVersion.CurrentKey.SetValue("CodeBase", strAsmCodeBase);
                                                }
                                            }
                                        }
                                    }

                                    if (strProgId != string.Empty)
                                    {
                                        using (OBDELIXRegistry keyProgId3 = OBDELIXRegistry.CreateSubKey(keyGuid, "ProgId"))
                                        {
                                            if (keyProgId3.CurrentKey != null)
                                            {
                                                keyProgId3.CurrentKey.SetValue("", strProgId);
                                            }
                                        }
                                    }
                                    // The category subkey is created with no values.
                                    // EnsureManagedCategoryExists runs only after that subkey
                                    // opened, so the description key appears alongside its first
                                    // use.
                                    using (OBDELIXRegistry keyCategory = OBDELIXRegistry.CreateSubKey(keyGuid, "Implemented Categories"))
                                    {
                                        if (keyCategory.CurrentKey != null)
                                        {
                                            using (OBDELIXRegistry keyNetCategory = OBDELIXRegistry.CreateSubKey(keyCategory, strManagedCategoryGuid))
                                            {
                                                if (keyNetCategory.CurrentKey != null)
                                                {
                                                    EnsureManagedCategoryExists();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records a value type under Record\{GUID}\{assembly version} with Class, Assembly and
        /// optional CodeBase. Nothing is written when createVersionKey is false, apart from the
        /// empty Record and GUID keys.
        /// </summary>
        private void RegisterValueType(Type type, string strAsmName, string strAsmVersion, string strAsmCodeBase)
        {
            Guid ValueTypeGuid = Marshal.GenerateGuidForType(type);
            string strValueTypeGuid = string.Concat("{", ValueTypeGuid.ToString().ToUpper(), "}");
            using (OBDELIXRegistry keyRecord = OBDELIXRegistry.CreateSubKey(rootKey, strRecordRootName))
            {
                if (keyRecord.CurrentKey != null)
                {
                    using (OBDELIXRegistry keyGuid = OBDELIXRegistry.CreateSubKey(keyRecord, strValueTypeGuid))
                    {
                        if (createVersionKey && keyGuid.CurrentKey != null)
                        {
                            using (OBDELIXRegistry keyVersion = OBDELIXRegistry.CreateSubKey(keyGuid, strAsmVersion))
                            {
                                if (keyVersion.CurrentKey != null)
                                {
                                    keyVersion.CurrentKey.SetValue("Class", type.FullName);
                                    keyVersion.CurrentKey.SetValue("Assembly", strAsmName);
                                    if (strAsmCodeBase != null)
                                    {
                                        keyVersion.CurrentKey.SetValue("CodeBase", strAsmCodeBase);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True for COM object types that are imported themselves, or whose GUID matches that of
        /// the nearest imported base. A managed subclass with such a GUID is therefore handled as a
        /// COM-imported type and gets no server path of its own.
        /// </summary>
        public bool TypeRepresentsComType(Type type)
        {
            if (type.IsCOMObject)
            {
                if (type.IsImport)
                {
                    return true;
                }
                Type baseComImportType = GetBaseComImportType(type);
                if (Marshal.GenerateGuidForType(type) == Marshal.GenerateGuidForType(baseComImportType))
                {
                    return true;
                }
            }
            return false;
        }

        public bool TypeRequiresRegistration(Type type)
        {
            return TypeRequiresRegistrationHelper(type);
        }

        /// <summary>
        /// Rejects, in order, types that are neither class nor struct (such as interfaces),
        /// abstract types, and classes without a public parameterless constructor. Structs skip the
        /// constructor check. Whatever remains is decided by COM visibility. For example, a public
        /// class whose only constructor takes an int returns false before visibility is checked.
        /// </summary>
        public static bool TypeRequiresRegistrationHelper(Type type)
        {
            if (!type.IsClass && !type.IsValueType)
            {
                return false;
            }
            if (type.IsAbstract)
            {
                return false;
            }
            if (!type.IsValueType && type.GetConstructor(BindingFlags.Public | BindingFlags.Instance, null, new Type[0], null) == null)
            {
                return false;
            }
            try
            {
                return Marshal.IsTypeVisibleFromCom(type);
            }
            catch (NotImplementedException)
            {
                // Mono has no COM interop: the visibility rules are applied here. A type is
                // visible when it and every type that nests it are public and ComVisible(false)
                // is set neither on it nor, failing that, on its assembly.
                for (Type t = type; t != null; t = t.DeclaringType)
                {
                    if (!(t.IsPublic || t.IsNestedPublic))
                        return false;
                }
                object[] attributes = type.GetCustomAttributes(typeof(ComVisibleAttribute), false);
                if (attributes.Length == 0)
                    attributes = type.Assembly.GetCustomAttributes(typeof(ComVisibleAttribute), false);
                return attributes.Length == 0 || ((ComVisibleAttribute)attributes[0]).Value;
            }
        }

        /// <summary>
        /// Runs each type's user unregister function before its keys are removed. Value types get
        /// only that call. It returns false only when the assembly has no registrable types.
        /// </summary>
        public bool UnregisterAssembly(Assembly assembly)
        {
            string asmVersion = assembly.GetName().Version.ToString();
            Type[] types = GetRegistrableTypesInAssembly(assembly);
            int len = types.Length;
            for (int i = 0; i < len; i++)
            {
                CallUserDefinedRegistrationMethod(types[i], false);
                if (!types[i].IsValueType)
                {
                    if (TypeRepresentsComType(types[i]))
                    {
                        if (!UnregisterComImportedType(types[i], asmVersion))
                        {
                        }
                    }
                    else
                    {
                        UnregisterManagedType(types[i], asmVersion);
                    }
                }
            }
            if (types.Length == 0)
            {
                return false;
            }
            return true;
        }

        private bool UnregisterComImportedType(Type type, string strAsmVersion)
        {
            bool bLastVersion = true;
            Guid comRegisterableTypeGuid = Marshal.GenerateGuidForType(type);
            string strRegTypeGuid = string.Concat("{", comRegisterableTypeGuid.ToString().ToUpper(CultureInfo.InvariantCulture), "}");

            using (OBDELIXRegistry keyClsIdRO = OBDELIXRegistry.OpenSubKey(rootKey, "CLSID", true))
            {
                if (keyClsIdRO.CurrentKey != null)
                {
                    using (OBDELIXRegistry keyGuidRO = OBDELIXRegistry.OpenSubKey(keyClsIdRO, strRegTypeGuid, true))
                    {
                        if (keyGuidRO.CurrentKey != null)
                        {
                            using (OBDELIXRegistry keyInprocServer32RO = OBDELIXRegistry.OpenSubKey(keyGuidRO, "InprocServer32", true))
                            {
                                if (keyInprocServer32RO.CurrentKey != null)
                                {
                                    // The false argument makes DeleteValue ignore values that are
                                    // missing, so values already removed, or a CodeBase that was
                                    // never written, cause no error.
                                    keyInprocServer32RO.CurrentKey.DeleteValue("Assembly", false);
                                    keyInprocServer32RO.CurrentKey.DeleteValue("Class", false);
                                    keyInprocServer32RO.CurrentKey.DeleteValue("RuntimeVersion", false);
                                    keyInprocServer32RO.CurrentKey.DeleteValue("CodeBase", false);

                                    using (OBDELIXRegistry keyVersion = OBDELIXRegistry.OpenSubKey(keyInprocServer32RO, strAsmVersion, true))
                                    {
                                        if (keyVersion.CurrentKey != null)
                                        {
                                            keyVersion.CurrentKey.DeleteValue("Assembly", false);
                                            keyVersion.CurrentKey.DeleteValue("Class", false);
                                            keyVersion.CurrentKey.DeleteValue("RuntimeVersion", false);
                                            keyVersion.CurrentKey.DeleteValue("CodeBase", false);

                                            if (keyVersion.CurrentKey.SubKeyCount == 0 && keyVersion.CurrentKey.ValueCount == 0)
                                            {
                                                keyInprocServer32RO.CurrentKey.DeleteSubKey(strAsmVersion);
                                            }
                                        }
                                    }

                                    // Checked after the version key may have been deleted. A
                                    // version key that still holds unknown values is counted here
                                    // too.
                                    if (keyInprocServer32RO.CurrentKey.SubKeyCount != 0)
                                    {
                                        bLastVersion = false;
                                    }
                                    if (keyInprocServer32RO.CurrentKey.SubKeyCount == 0 && keyInprocServer32RO.CurrentKey.ValueCount == 0)
                                    {
                                        keyGuidRO.CurrentKey.DeleteSubKey("InprocServer32");
                                    }
                                }
                            }
                            // A CLSID key that keeps a default value or other subkeys stays. It is
                            // removed only when completely empty.
                            if (keyGuidRO.CurrentKey.SubKeyCount == 0 && keyGuidRO.CurrentKey.ValueCount == 0)
                            {
                                using (OBDELIXRegistry key = OBDELIXRegistry.OpenSubKey(rootKey, "CLSID", true))
                                {
                                    if (key.CurrentKey != null)
                                    {
                                        key.CurrentKey.DeleteSubKey(strRegTypeGuid);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return bLastVersion;
        }

        /// <summary>
        /// Unlike the COM-import case, the whole CLSID\{GUID} tree is deleted, including subkeys
        /// for other assembly versions. bLastVersion is never changed, so the method always returns
        /// true.
        /// </summary>
        private bool UnregisterManagedType(Type type, string strAsmVersion)
        {
            bool bLastVersion = true;
            Guid managedTypeGuid = Marshal.GenerateGuidForType(type);
            string strManagedTypeGuid = string.Concat("{", managedTypeGuid.ToString().ToUpper(), "}");

            string strProgId = GetProgIdForType(type);
            using (OBDELIXRegistry keyClsIdRO = OBDELIXRegistry.OpenSubKey(rootKey, "CLSID", true))
            {
                if (keyClsIdRO.CurrentKey != null)
                {
                    using (OBDELIXRegistry keyGuidRO = OBDELIXRegistry.OpenSubKey(keyClsIdRO, strManagedTypeGuid, true))
                    {
                        if (keyGuidRO.CurrentKey != null)
                        {
                            try
                            {
                                keyClsIdRO.CurrentKey.DeleteSubKeyTree(strManagedTypeGuid);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                if (strProgId != string.Empty)
                {
                    // The ProgID key is opened read-only only to check that it exists. When it is
                    // absent the method returns early, before any delete is attempted.
                    using (OBDELIXRegistry keyProgIdRO = OBDELIXRegistry.OpenSubKey(rootKey, strProgId, false))
                    {
                        if (keyProgIdRO.CurrentKey == null)
                        {
                            return bLastVersion;
                        }
                    }
                    try
                    {
                        if (rootKey.CurrentKey != null)
                        {
                            // Errors while deleting the ProgID tree are swallowed, the same as for
                            // the CLSID tree above.
                            rootKey.CurrentKey.DeleteSubKeyTree(strProgId);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return bLastVersion;
        }

        /// <summary>
        /// Deletes Record\{GUID} with everything beneath it, then removes Record itself once it
        /// holds no subkeys or values. Delete errors are swallowed, and passing false makes the
        /// final delete ignore a missing key.
        /// </summary>
        private bool UnregisterValueType(Type type, string strAsmVersion)
        {
            bool bLastVersion = true;
            Guid valueTypeGuid = Marshal.GenerateGuidForType(type);
            string strValueTypeGuid = string.Concat("{", valueTypeGuid.ToString().ToUpper(CultureInfo.InvariantCulture), "}");

            using (OBDELIXRegistry keyRecord = OBDELIXRegistry.OpenSubKey(rootKey, strRecordRootName, true))
            {
                if (keyRecord.CurrentKey != null)
                {
                    using (OBDELIXRegistry keyGuid = OBDELIXRegistry.OpenSubKey(keyRecord, strValueTypeGuid, true))
                    {
                        if (keyGuid.CurrentKey != null)
                        {
                            try
                            {
                                keyRecord.CurrentKey.DeleteSubKeyTree(strValueTypeGuid);
                            }
                            catch
                            {
                            }
                        }
                        if (keyRecord.CurrentKey.SubKeyCount == 0 && keyRecord.CurrentKey.ValueCount == 0)
                        {
                            if (rootKey.CurrentKey != null)
                            {
                                rootKey.CurrentKey.DeleteSubKey(strRecordRootName, false);
                            }
                        }
                    }
                }
            }
            return bLastVersion;
        }

        #endregion
    }
    #endregion
}
