namespace ObroVik.Deployment
{
	/// <summary>
	/// What the deployment program does with the add-in named by the manifest.
	/// </summary>
	public enum Mode
	{
		Install = 0,
		Uninstall = 1
	}
}
