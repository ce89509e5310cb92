using System;
using System.Globalization;
using System.IO;

namespace ObroVik.Prism.VSTO.Wizard
{
	/// <summary>
	/// How a package's assembly is found: by its file (CodeBase) or by its name (Assembly).
	/// </summary>
	public enum RegistrationMethod
	{
		Default,
		Assembly,
		CodeBase
	}

	/// <summary>
	/// A package attribute that writes its part of the package's registration under the Visual
	/// Studio registry root of the context on Register, and removes it on Unregister.
	/// </summary>
	public abstract class ADXVSPackageRegistrationAttribute : Attribute
	{
		/// <summary>
		/// What the registration tool hands each attribute: the package type and the keys of the
		/// Visual Studio root, addressed by paths relative to that root.
		/// </summary>
		public abstract class OBDELIXRegistrationContext
		{
			public abstract string ComponentPath { get; }
			public abstract Type ComponentType { get; }
			public abstract string InprocServerPath { get; }
			public abstract string CodeBase { get; }
			public abstract RegistrationMethod RegistrationMethod { get; }
			public abstract TextWriter Log { get; }
			public abstract string ComponentShortName { get; }
			public abstract Key CreateKey(string name);
			public abstract void RemoveKey(string name);
			public abstract void RemoveValue(string name, string valuename);
			public abstract string EscapePath(string path);
		}

		/// <summary>
		/// A key created through the context.
		/// </summary>
		public abstract class Key
		{
			public abstract void Close();
			public abstract Key CreateSubkey(string name);
			public abstract void SetValue(string valueName, object value);
		}

		public abstract void Register(OBDELIXRegistrationContext context);
		public abstract void Unregister(OBDELIXRegistrationContext context);

		/// <summary>
		/// The package GUID as the registry writes it, for example "{531217A0-0663-48BC-...}".
		/// </summary>
		protected static string PackageGuid(OBDELIXRegistrationContext context)
		{
			return context.ComponentType.GUID.ToString("B").ToUpper(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Creates the key, sets the values given as name/value pairs and closes it.
		/// </summary>
		protected static void SetValues(OBDELIXRegistrationContext context, string keyName, params object[] namesAndValues)
		{
			Key key = context.CreateKey(keyName);
			try
			{
				for (int i = 0; i < namesAndValues.Length; i += 2)
					key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
			}
			finally
			{
				key.Close();
			}
		}

		protected static string PackageKey(OBDELIXRegistrationContext context)
		{
			return @"Packages\" + PackageGuid(context);
		}
	}

	/// <summary>
	/// The registry root, under Visual Studio's version key, that the package registers in.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public sealed class OBDELIXDefaultRegistryRootAttribute : Attribute
	{
		private string root;

		public OBDELIXDefaultRegistryRootAttribute(string root)
		{
			this.root = root;
		}

		public string Root
		{
			get { return root; }
		}
	}

	/// <summary>
	/// Packages\{guid}: the class Visual Studio creates, and where its assembly is.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public sealed class OBDELIXPackageRegistrationAttribute : ADXVSPackageRegistrationAttribute
	{
		public override void Register(OBDELIXRegistrationContext context)
		{
			bool byFile = context.RegistrationMethod == RegistrationMethod.CodeBase;
			SetValues(context, PackageKey(context),
				string.Empty, context.ComponentType.FullName,
				"InprocServer32", context.InprocServerPath,
				"Class", context.ComponentType.FullName,
				byFile ? "CodeBase" : "Assembly", byFile ? context.CodeBase : context.ComponentType.Assembly.FullName);
		}

		public override void Unregister(OBDELIXRegistrationContext context)
		{
			context.RemoveKey(PackageKey(context));
		}
	}

	/// <summary>
	/// The package load key values, which let Visual Studio load the package.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public sealed class OBDELIXRegisterLoadKeyAttribute : ADXVSPackageRegistrationAttribute
	{
		private string minimumEdition;
		private string productVersion;
		private string productName;
		private string companyName;
		private short keyResourceId;

		public OBDELIXRegisterLoadKeyAttribute(string minimumEdition, string productVersion, string productName, string companyName, short keyResourceId)
		{
			this.minimumEdition = minimumEdition;
			this.productVersion = productVersion;
			this.productName = productName;
			this.companyName = companyName;
			this.keyResourceId = keyResourceId;
		}

		public override void Register(OBDELIXRegistrationContext context)
		{
			SetValues(context, PackageKey(context),
				"MinEdition", minimumEdition,
				"ProductVersion", productVersion,
				"ProductName", productName,
				"CompanyName", companyName,
				"ID", keyResourceId);
		}

		public override void Unregister(OBDELIXRegistrationContext context)
		{
			foreach (string name in new string[] { "MinEdition", "ProductVersion", "ProductName", "CompanyName", "ID" })
				context.RemoveValue(PackageKey(context), name);
		}
	}

	/// <summary>
	/// AutoLoadPackages\{context}: loads the package when the UI context becomes active.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
	public sealed class OBDELIXRegisterAutoLoadAttribute : ADXVSPackageRegistrationAttribute
	{
		private string contextKey;

		public OBDELIXRegisterAutoLoadAttribute(string cmdUiContextGuid)
		{
			contextKey = @"AutoLoadPackages\" + new Guid(cmdUiContextGuid).ToString("B").ToUpper(CultureInfo.InvariantCulture);
		}

		public override void Register(OBDELIXRegistrationContext context)
		{
			SetValues(context, contextKey, PackageGuid(context), 0);
		}

		public override void Unregister(OBDELIXRegistrationContext context)
		{
			context.RemoveValue(contextKey, PackageGuid(context));
		}
	}

	/// <summary>
	/// InstalledProducts\{short name}: the product in the About box and on the splash screen.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public sealed class OBDELIXInstalledProductRegistrationAttribute : ADXVSPackageRegistrationAttribute
	{
		private bool useInterface;

		/// <summary>
		/// The product details come from the package's IVsInstalledProduct.
		/// </summary>
		public bool UseInterface
		{
			get { return useInterface; }
			set { useInterface = value; }
		}

		public override void Register(OBDELIXRegistrationContext context)
		{
			SetValues(context, @"InstalledProducts\" + context.ComponentShortName,
				"Package", PackageGuid(context),
				"UseInterface", useInterface ? 1 : 0);
		}

		public override void Unregister(OBDELIXRegistrationContext context)
		{
			context.RemoveKey(@"InstalledProducts\" + context.ComponentShortName);
		}
	}

	/// <summary>
	/// Menus: the package's menu resource and its version.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public sealed class OBDELIXProvideMenuResourceAttribute : ADXVSPackageRegistrationAttribute
	{
		private short resourceId;
		private int version;

		public OBDELIXProvideMenuResourceAttribute(short resourceId, int version)
		{
			this.resourceId = resourceId;
			this.version = version;
		}

		public override void Register(OBDELIXRegistrationContext context)
		{
			SetValues(context, "Menus", PackageGuid(context),
				string.Format(CultureInfo.InvariantCulture, ", {0}, {1}", resourceId, version));
		}

		public override void Unregister(OBDELIXRegistrationContext context)
		{
			context.RemoveValue("Menus", PackageGuid(context));
		}
	}
}
