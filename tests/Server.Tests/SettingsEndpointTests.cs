/*
 * Tests the screenshot settings and setup endpoints of a started TestServer over HTTP, signed in
 * as an admin account and as a plain user. Settings are sent in query strings or form bodies. The
 * results are read back from the GET endpoints and from the settings file on disk. The setup test
 * first creates users through IUserService from a container built on the same settings, then
 * starts the host, so the web server sees those users.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Users;
using Xunit;

namespace Server.Tests;

public class SettingsEndpointTests
{
	/// <summary>
	/// Builds a form body from name and value pairs, for the posts that send settings in the body
	/// instead of the query string.
	/// </summary>
	private static FormUrlEncodedContent Form(params (string Key, string Value)[] values) => new(values.Select(a => KeyValuePair.Create(a.Key, a.Value)));

	[Fact]
	public async Task ScreenshotSettingsAreShownSavedAndTurnedOff()
	{
		using var server = new TestServer(new { screenshots = new { enabled = false, dir = "/shots", keepDays = 5 } });
		server.Start();
		var admin = server.Client("admin");
		Assert.Equal(new JObject { ["enabled"] = false, ["dir"] = "/shots", ["keepDays"] = 5 }, JObject.Parse(await admin.GetStringAsync("ui-api/screenshotsSettings")));

		(await admin.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true&path=/other&isPathDefault=false&daysLimitValue=9", null)).EnsureSuccessStatusCode();
		Assert.Equal(new JObject { ["enabled"] = true, ["dir"] = "/other", ["keepDays"] = 9 }, JObject.Parse(await admin.GetStringAsync("ui-api/screenshotsSettings")));

		(await admin.PostAsync("ui-api/screenshotsSettings", Form(("screenshotsEnabled", "true"), ("path", "/ignored"), ("isPathDefault", "true"), ("daysLimitValue", "9")))).EnsureSuccessStatusCode();
		Assert.Equal(JValue.CreateNull(), JObject.Parse(await admin.GetStringAsync("ui-api/screenshotsSettings"))["dir"]);

		(await admin.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=false", null)).EnsureSuccessStatusCode();
		Assert.Equal(new JObject { ["enabled"] = false, ["dir"] = null, ["keepDays"] = 9 }, JObject.Parse(await admin.GetStringAsync("ui-api/screenshotsSettings")));
		var file = (JObject)JObject.Parse(File.ReadAllText(server.Arguments.SettingsPath))["screenshots"]!;
		// The screenshots section of the settings file keeps these five keys in this order.
		Assert.Equal(["enabled", "dir", "providerName", "keepDays", "deleteOlder"], file.Properties().Select(a => a.Name));

		Assert.Equal(HttpStatusCode.Forbidden, (await server.Client("user").GetAsync("ui-api/screenshotsSettings")).StatusCode);
	}

	[Fact]
	public async Task OpenIdConnectShowsOnlyEnabledAndSavesNothing()
	{
		using var server = new TestServer(new { authenticationType = "OpenIdConnect", screenshots = new { enabled = true, dir = "/shots", keepDays = 5 } });
		server.Start();
		var admin = server.Client("admin");

		(await admin.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=false", null)).EnsureSuccessStatusCode();

		Assert.Equal(new JObject { ["enabled"] = true, ["dir"] = null, ["keepDays"] = null }, JObject.Parse(await admin.GetStringAsync("ui-api/screenshotsSettings")));
	}

	[Fact]
	public async Task SetupGivesContentChecksUsersAndDownloadsTheTrackerFile()
	{
		using var server = new TestServer(new { deployment = new { server = new { password = "p" } } });
		var users = server.CreateContainer().GetRequiredService<IUserService>();
		// The users are created before Start, through a container of their own on the same
		// settings. The second user is then locked.
		await users.CreateUserAsync(users.CreateUserSource("Ann"), default);
		await users.CreateUserAsync(users.CreateUserSource("bob"), default);
		await users.LockUserAsync(users.CreateUserSource("bob"), default);
		server.Start();
		var admin = server.Client("admin");

		Assert.Equal("p", JObject.Parse(await admin.GetStringAsync("ui-api/setup"))["server"]!["password"]);
		// checkUser answers with a JSON string: Invalid for a blank or unknown name, Valid for an
		// active user matched regardless of case, and Locked for a locked user.
		Assert.Equal("\"Invalid\"", await admin.GetStringAsync("ui-api/setup/checkUser?clientUsername="));
		Assert.Equal("\"Invalid\"", await admin.GetStringAsync("ui-api/setup/checkUser?clientUsername=nobody"));
		Assert.Equal("\"Valid\"", await admin.GetStringAsync("ui-api/setup/checkUser?clientUsername=ann"));
		Assert.Equal("\"Locked\"", await admin.GetStringAsync("ui-api/setup/checkUser?clientUsername=bob"));

		var download = await admin.PostAsync("ui-api/setup", null);
		Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", download.Content.Headers.ContentDisposition!.ToString());
		var text = await download.Content.ReadAsStringAsync();
		// The downloaded file is indented JSON. Its server section holds the URL the host started
		// on, and its _override is set to forbid.
		Assert.Contains("\n  \"server\": {", text);
		var file = JObject.Parse(text);
		Assert.Equal(server.Url, file["server"]!["url"]);
		Assert.Equal("forbid", file["_override"]);
		Assert.Equal(HttpStatusCode.Forbidden, (await server.Client("user").GetAsync("ui-api/setup")).StatusCode);
		Assert.Equal(HttpStatusCode.Forbidden, (await server.Client("user").GetAsync("ui-api/setup/checkUser?clientUsername=ann")).StatusCode);
		Assert.Equal(HttpStatusCode.Forbidden, (await server.Client("user").PostAsync("ui-api/setup", null)).StatusCode);
	}

	[Fact]
	public async Task WindowsAuthenticationNeedsADomainAndADirectory()
	{
		using var server = new TestServer(new { authenticationType = "Windows" });
		server.Start();
		var admin = server.Client("admin");

		// Under Windows authentication, a plain name is Invalid, and a name with a domain part is
		// also Invalid in this setup.
		Assert.Equal("\"Invalid\"", await admin.GetStringAsync("ui-api/setup/checkUser?clientUsername=ann"));
		Assert.Equal("\"Invalid\"", await admin.GetStringAsync("ui-api/setup/checkUser?clientUsername=DOMAIN%5Cann&clientPassword=x"));
	}
}
