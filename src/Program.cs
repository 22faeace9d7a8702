/*
 * Starts the server either under the Windows service host or as a console process, after loading
 * key material, parsing arguments, reading settings and opening the server log. In a console it
 * waits for Ctrl+C or SIGTERM before stopping, and it exits with 1 when startup gave no URL.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Server.Shell;

internal static class Program
{
	private static int Main(string[] args)
	{
		var appTime = Stopwatch.StartNew();
		CryptoKeyLoader.ApplyKeyMaterial();
		CryptoKeyLoader.ApplyIvMaterial();
		var startupArguments = ServerStartupArguments.Parse(args);
		if (startupArguments.JsonConsole)
		{
			ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
		}
		var appSettings = new GlobalAppSettings(startupArguments.SettingsPath);
		// Settings are read before logging starts because the logs folder comes from them.
		var fileLoggerWriter = new FileLoggerWriter(Path.Combine(appSettings.GetSnapshot().LogsDir(), "Server.log"));
		ApplicationLog.Initialize(fileLoggerWriter);
		var controller = new WebHostController(appSettings, fileLoggerWriter, () => appTime.Elapsed);

		if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
		{
			// The server is only initialized here; ServiceBase.Run blocks until the service host
			// stops the service, and Shutdown runs after that.
			controller.Initialize<Startup>(startupArguments, [], start: false);
			ServiceBase.Run(new WebHostService(controller));
			controller.Shutdown();
			return 0;
		}

		using var stopRequested = new ManualResetEventSlim();
		Console.CancelKeyPress += (_, e) =>
		{
			// Cancelling the default termination lets Main go on to Stop and Shutdown instead of
			// the process ending at once.
			e.Cancel = true;
			stopRequested.Set();
		};
		using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
		{
			context.Cancel = true;
			stopRequested.Set();
		});

		var url = controller.Initialize<Startup>(startupArguments, [], start: true);
		if (url != null)
		{
			ConsoleWriter.Info("Listening on " + url);
			stopRequested.Wait();
		}
		controller.Stop(url != null ? "stop requested" : "start failed");
		controller.Shutdown();
		return url != null ? 0 : 1;
	}
}
