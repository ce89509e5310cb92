using System;

namespace ObroVik.Prism.VSTO.Wizard
{
	/// <summary>
	/// What is done to the primary output of a VSTO project: removed before a clean, or
	/// registered after a build.
	/// </summary>
	internal enum OBDELIXMode
	{
		Unknown = 0,
		Register = 1,
		Clean = 2
	}

	internal enum OBDELIXProjectLang
	{
		CSharp,
		VB,
		Chrome,
		CPP
	}

	internal enum OBDELIXNewProjectType
	{
		Addin
	}

	/// <summary>
	/// The project's Office application does not take the item; shown to the user as a warning.
	/// </summary>
	internal class OBDELIXUnknownAppTypeException : Exception
	{
		public OBDELIXUnknownAppTypeException(string message) : base(message)
		{
		}
	}
}
