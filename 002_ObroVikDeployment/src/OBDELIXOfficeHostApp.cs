using System;

namespace ObroVik
{
	/// <summary>
	/// The Office host applications, one bit each, so that a set of hosts fits in one value.
	/// </summary>
	[Flags]
	public enum OBDELIXOfficeHostApp
	{
		ohaUnknown = 0,
		ohaExcel = 0x1,
		ohaWord = 0x2,
		ohaOutlook = 0x4,
		ohaPowerPoint = 0x8,
		ohaProject = 0x10,
		ohaVisio = 0x100,
		ohaInfoPath = 0x400
	}
}
