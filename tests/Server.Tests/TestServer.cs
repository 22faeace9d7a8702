/*
 * Gives each test its own settings file, data folder and free local port, then builds the service
 * container or starts the web host on them. The constructor loads the crypto key material first.
 * Start is optional, and Url and Client depend on it having run. Dispose stops the host only if it
 * was started, clears the SQLite connection pools so their files are closed, and deletes the
 * folder.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Server.Shell;

namespace Server.Tests;

/// <summary>
/// A settings file and data folder of its own in a temporary folder, and the server started on
/// them as the program starts it.
/// </summary>
public sealed class TestServer : IDisposable
{
	public readonly string Dir = Directory.CreateTempSubdirectory("server-tests").FullName;
	public readonly GlobalAppSettings Settings;
	public readonly ServerStartupArguments Arguments;
	private WebHostController? _controller;
	public string? Url;

	public TestServer(object? settings = null)
	{
		CryptoKeyLoader.ApplyKeyMaterial();
		CryptoKeyLoader.ApplyIvMaterial();
		var values = JObject.FromObject(settings ?? new { });
		values["dataDir"] = Path.Combine(Dir, "Data");
		// Binding to port 0 lets the system choose a free port. The listener reports that port
		// before it is stopped, so the host can then bind it.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		values["web"] = new JObject { ["url"] = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}" };
		listener.Stop();
		Arguments = new ServerStartupArguments { SettingsPath = Path.Combine(Dir, "ServerSettings.json") };
		File.WriteAllText(Arguments.SettingsPath, values.ToString());
		Settings = new GlobalAppSettings(Arguments.SettingsPath);
	}

	public IServiceProvider CreateContainer() => AutofacConfiguratorFactory.Create(Settings, Arguments).Configure();

	public string Start()
	{
		var writer = new FileLoggerWriter(Path.Combine(Dir, "Server.log"));
		ApplicationLog.Initialize(writer);
		_controller = new WebHostController(Settings, writer, () => TimeSpan.Zero);
		Url = _controller.Initialize<Startup>(Arguments, [], start: true);
		return Url;
	}

	public HttpClient Client(string? account = null)
	{
		var client = new HttpClient { BaseAddress = new Uri(Url!) };
		if (account != null)
		{
			// The account name is used as both the user name and the password.
			client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(account + ":" + account)));
		}
		return client;
	}

	public void Dispose()
	{
		if (_controller != null)
		{
			_controller.Stop("test done");
			_controller.Shutdown();
		}
		Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
		Directory.Delete(Dir, true);
	}
}
