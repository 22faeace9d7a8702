using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
	/// <summary>
	/// The client settings kept in the server's settings; the licensing section is always there.
	/// </summary>
	public class ClientSettingsDto
	{
		public ClientSettingsLicensingDto Licensing { get; set; } = new();
	}

	public class ClientSettingsLicensingDto
	{
		public string? License { get; set; }
	}

	public static class ClientSettingsDtoExtensions
	{
		public static ClientSettingsDto DeserializeGlobal(this JObject? clientSettings) => clientSettings?.ToObject<ClientSettingsDto>() ?? new ClientSettingsDto();
	}
}
