namespace Oblatix.ManicTime.Server.UiHandlers.App.Public.Login.ActiveDirectory
{
	public static class ActiveDirectoryLoginHandler
	{
		/// <summary>
		/// The directory group whose members may see usage reports.
		/// </summary>
		public const string GroupProgramReport = "ProgramReport";
	}
}
