namespace Oblatix.ManicTime.Shared.SystemInformation
{
	public class SystemInfo
	{
		public static SystemInfo Current { get; } = new();

		public string ApplicationVersionString => MainAssembly.Current.GetName().Version?.ToString() ?? "0.0.0.0";
	}
}
