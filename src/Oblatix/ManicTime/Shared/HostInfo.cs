using System;
using System.Reflection;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared
{
	public static class MainAssembly
	{
		public static Assembly Current { get; } = typeof(MainAssembly).Assembly;
	}

	public static class HostEnvironment
	{
		public static string Type =>
			OperatingSystem.IsWindows() && !Environment.UserInteractive ? "WindowsService"
			: Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true" ? "Container"
			: "Console";
	}

	/// <summary>
	/// The server's file serving; here it only keeps the settings it is given, as nothing in this
	/// code serves files.
	/// </summary>
	public static class FileServer
	{
		private static GlobalAppSettings? _appSettings;

		public static void Initialize(GlobalAppSettings appSettings) => _appSettings = appSettings;
	}
}
