using System;
using System.IO;

namespace Oblatix.ManicTime.Server
{
	/// <summary>
	/// The start arguments: "--settings PATH" names the settings file (ServerSettings.json beside
	/// the program by default), and "--json-console" writes the console lines as JSON.
	/// </summary>
	public class ServerStartupArguments
	{
		public string SettingsPath { get; init; } = Path.Combine(AppContext.BaseDirectory, "ServerSettings.json");

		public bool JsonConsole { get; init; }

		public static ServerStartupArguments Parse(string[] args)
		{
			var index = Array.IndexOf(args, "--settings");
			return new ServerStartupArguments
			{
				SettingsPath = index >= 0 && index + 1 < args.Length ? Path.GetFullPath(args[index + 1]) : new ServerStartupArguments().SettingsPath,
				JsonConsole = Array.IndexOf(args, "--json-console") >= 0
			};
		}
	}
}
