/*
 * Runs the license endpoints and the API key providers against a TestServer, with a temporary
 * settings file for each test. The HTTP tests sign in with Basic credentials, as an account that
 * can edit settings and as one that cannot. They read saved values back through Settings. The
 * provider tests build the service container without starting the web host. The container gives a
 * different provider depending on whether multitenancy is enabled in the settings.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Shared.DocumentDb;
using Xunit;

namespace Server.Tests;

public class LicenseTests
{
	private static async Task<string> GetLicenseAsync(HttpClient client) => await client.GetStringAsync("ui-api/license");

	[Fact]
	public async Task LicenseEndpointsRefuseKeysAndSaveTheTrial()
	{
		using var server = new TestServer();
		server.Start();
		var admin = server.Client("admin");

		// With no license saved, GET returns an empty body. A check with any name and key, or with
		// a blank name, reports Invalid.
		Assert.Equal("", await GetLicenseAsync(admin));
		Assert.Equal("Invalid", JObject.Parse(await admin.GetStringAsync("ui-api/license/check?licenseName=A&licenseKey=B"))["errorMessage"]);
		Assert.Equal("Invalid", JObject.Parse(await admin.GetStringAsync("ui-api/license/check?licenseName=%20&licenseKey="))["errorMessage"]);

		(await admin.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
		var trial = JObject.Parse(await GetLicenseAsync(admin));
		Assert.Equal("trial", trial["licenseType"]);
		Assert.True(trial.ContainsKey("quantity"));

		(await admin.PostAsJsonAsync("ui-api/license", new { licenseType = "other" })).EnsureSuccessStatusCode();
		Assert.Equal("trial", JObject.Parse(await GetLicenseAsync(admin))["licenseType"]);

		(await admin.PostAsJsonAsync("ui-api/license", new { licenseType = "license", licenseName = "A", licenseKey = "B" })).EnsureSuccessStatusCode();
		// A full license is stored as the name and key joined by a bar, yet GET then returns an
		// empty body again.
		Assert.Equal("A|B", server.Settings.GetSnapshot().Get<string>("clientSettings.licensing.license"));
		Assert.Equal("", await GetLicenseAsync(admin));
	}

	[Fact]
	public async Task AccountsWithoutEditSettingsGetNothingAndCannotSave()
	{
		using var server = new TestServer();
		server.Start();
		var user = server.Client("user");

		Assert.Equal(HttpStatusCode.NoContent, (await user.GetAsync("ui-api/license")).StatusCode);
		var check = JObject.Parse(await user.GetStringAsync("ui-api/license/check?licenseName=A&licenseKey=B"));
		// For this account every field of the check result is null, not only the error message.
		Assert.All(check.Properties(), a => Assert.Equal(JTokenType.Null, a.Value.Type));
		Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).StatusCode);
		Assert.Null(server.Settings.GetSnapshot().Get<string>("clientSettings.licensing.license"));
	}

	[Fact]
	public async Task HashedKeyIsNullWithoutLicenceAndSignsTheOldestUserDateOnTrial()
	{
		using var server = new TestServer();
		var services = server.CreateContainer();
		var provider = services.GetRequiredService<IWebCatApiKeyProvider>();
		Assert.IsType<HashedWebCatApiKeyProvider>(provider);
		Assert.Null(await provider.GetApiKeyAsync());

		// Saving the empty key records a trial. After that the provider needs a stored user to
		// build its key from.
		await services.GetRequiredService<LicenseWriter>().SaveAsync(LicenseKey.Empty, default);
		await services.GetRequiredService<DocumentDatabase>().SaveAsync(DocumentCollections.Users, "1", new { Username = "a" }, default);
		var key = await provider.GetApiKeyAsync();

		// The only user was created today, so the expected prefix is the Base64 of today's day
		// number as four bytes: 8 characters ending in ==. After the colon come 43 characters and
		// one =, which is the Base64 length of 32 bytes.
		var today = BitConverter.GetBytes(DateOnly.FromDateTime(DateTime.UtcNow).DayNumber);
		Assert.Matches("^" + Regex.Escape(Convert.ToBase64String(today)) + ":[A-Za-z0-9+/]{43}=$", key);
		// A second call gives the same key, so the key depends on nothing that changes within a
		// day.
		Assert.Equal(key, await provider.GetApiKeyAsync());
	}

	[Fact]
	public async Task CloudKeyComesFromSettingsAndIsReReadAfterACommit()
	{
		using var server = new TestServer(new { multitenancy = new { enabled = true }, automaticCategoryAssignment = new { apiKey = "first" } });
		var provider = server.CreateContainer().GetRequiredService<IWebCatApiKeyProvider>();
		Assert.IsType<CloudWebCatApiKeyProvider>(provider);
		Assert.Equal("first", await provider.GetApiKeyAsync());

		using (var updater = await server.Settings.GetUpdaterForGlobalScopeAsync())
		{
			updater.Set("automaticCategoryAssignment.apiKey", "second");
			// Before CommitAsync the provider still returns the old key. Only a committed change
			// is read again.
			Assert.Equal("first", await provider.GetApiKeyAsync());
			await updater.CommitAsync();
		}

		Assert.Equal("second", await provider.GetApiKeyAsync());
	}
}
