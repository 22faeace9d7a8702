using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings.Source
{
	public static class DeploymentContentExtensions
	{
		/// <summary>
		/// The tracker settings file's content, from the setting "deployment"; null when not set.
		/// </summary>
		public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<DeploymentFileDto>("deployment");
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum ClientValidStatus
	{
		Invalid,
		Valid,
		Locked
	}
}
