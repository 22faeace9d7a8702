namespace Oblatix.ManicTime.Shared.AppSettings
{
	/// <summary>
	/// A part of the settings that belongs to one thing, such as a user, rather than to the whole server.
	/// </summary>
	public record SettingsScope(string Type, string Id)
	{
		public string Key => $"{Type}-{Id}";
	}

	public static class SettingsScopes
	{
		public static SettingsScope[] User(int userId) => [new SettingsScope("User", userId.ToString())];
	}
}
