namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
	/// <summary>
	/// The settings file that trackers are set up with: the server to connect to, and whether the
	/// tracker may change them ("_override").
	/// </summary>
	public class DeploymentFileDto
	{
		public ClientSettingsServerDto? Server { get; set; }

		public string? _override { get; set; }
	}

	public class ClientSettingsServerDto
	{
		public string? Url { get; set; }

		public string? Password { get; set; }
	}
}
