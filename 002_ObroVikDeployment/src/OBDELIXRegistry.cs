/*
 * Wraps a RegistryKey so that chains of opens and creates need no null checks. A key that is
 * missing or could not be opened is carried as a wrapper holding null, and every later open or
 * create under it gives another such wrapper.
 */
using System;
using Microsoft.Win32;

namespace ObroVik
{
	/// <summary>
	/// A disposable wrapper of a registry key. CurrentKey is null when the key is missing or could
	/// not be opened; callers test CurrentKey, never the wrapper.
	/// </summary>
	public class OBDELIXRegistry : IDisposable
	{
		private RegistryKey currentKey;

		public OBDELIXRegistry(RegistryKey key)
		{
			currentKey = key;
		}

		public RegistryKey CurrentKey
		{
			get { return currentKey; }
		}

		public static OBDELIXRegistry CurrentUser
		{
			get { return new OBDELIXRegistry(Registry.CurrentUser); }
		}

		public static OBDELIXRegistry LocalMachine
		{
			get { return new OBDELIXRegistry(Registry.LocalMachine); }
		}

		public static OBDELIXRegistry ClassesRoot
		{
			get { return new OBDELIXRegistry(Registry.ClassesRoot); }
		}

		public OBDELIXRegistry OpenKey(string name, bool writable)
		{
			return OpenSubKey(this, name, writable);
		}

		public OBDELIXRegistry CreateKey(string name)
		{
			return CreateSubKey(this, name);
		}

		public static OBDELIXRegistry CreateSubKey(OBDELIXRegistry parent, string name)
		{
			if (parent.CurrentKey == null)
				return new OBDELIXRegistry(null);
			return new OBDELIXRegistry(parent.CurrentKey.CreateSubKey(name));
		}

		public static OBDELIXRegistry OpenSubKey(OBDELIXRegistry parent, string name, bool writable)
		{
			if (parent.CurrentKey == null)
				return new OBDELIXRegistry(null);
			// OpenSubKey gives null for a missing key, and the new wrapper then holds that null.
			return new OBDELIXRegistry(parent.CurrentKey.OpenSubKey(name, writable));
		}

		public void Dispose()
		{
			// Clearing the field makes a second Dispose do nothing.
			if (currentKey != null)
			{
				currentKey.Close();
				currentKey = null;
			}
		}
	}
}
