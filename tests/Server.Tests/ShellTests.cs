/*
 * Tests the server shell: starting and stopping the web host, the encrypted file store for ASP.NET
 * Core data protection keys, the telemetry sampling processor and the JSON console writer.
 * Console.Out is shared by the whole process, so the tests that read console text swap in a
 * StringWriter and restore the original in finally.
 */
using System.Net;
using System.Xml.Linq;
using Autofac;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Xunit;

namespace Server.Tests;

public class ShellTests
{
	[Fact]
	public async Task ServerStartsAnswersAndStops()
	{
		var console = new StringWriter();
		var output = Console.Out;
		Console.SetOut(console);
		try
		{
			// Start returns the configured web.url. The started line is written while the server
			// runs, and the stopped line when Dispose stops it.
			using (var server = new TestServer())
			{
				Assert.Equal(server.Settings.GetSnapshot().Get<string>("web.url"), server.Start());
				Assert.True(Directory.Exists(Path.Combine(server.Dir, "Data", "Logs")));
				var response = await server.Client().GetAsync("ui-api/license");
				Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
			}
			Assert.Contains(" started.", console.ToString());
			Assert.Contains(" stopped.", console.ToString());
		}
		finally
		{
			Console.SetOut(output);
		}
	}

	[Fact]
	public void KeysProtectedBeforeARestartUnprotectAfterIt()
	{
		using var server = new TestServer();
		// Each call builds a fresh container and service provider, so a second call acts like a
		// restart that can only read keys back from the key folder.
		string Protect(Func<IDataProtector, string> use)
		{
			var services = new ServiceCollection();
			services.AddEncryptedKeyRepository(server.CreateContainer().GetRequiredService<IContainer>());
			return use(services.BuildServiceProvider().GetRequiredService<IDataProtectionProvider>().CreateProtector("test"));
		}

		var protectedPayload = Protect(a => a.Protect("payload"));

		Assert.Equal("payload", Protect(a => a.Unprotect(protectedPayload)));
		var keyFile = Assert.Single(Directory.GetFiles(Path.Combine(server.Dir, "Data", "data-protection-keys")));
		Assert.EndsWith(".dat", keyFile);
		// The key is stored encrypted, so the file text contains no plain key element.
		Assert.DoesNotContain("<key", File.ReadAllText(keyFile));
	}

	[Fact]
	public void KeyRepositoryDropsUnreadableFilesSkipsLockedOnesAndRefusesBadNames()
	{
		using var server = new TestServer();
		var repository = server.CreateContainer().GetRequiredService<FileXmlRepository>();
		repository.StoreElement(new XElement("key", "one"), "key-1");
		var badFile = Path.Combine(server.Dir, "Data", "data-protection-keys", "bad.dat");
		// GetAllElements removes a file that does not hold encrypted key data, instead of failing
		// the whole read.
		File.WriteAllText(badFile, "not encrypted");

		Assert.Equal("one", Assert.Single(repository.GetAllElements()).Value);
		Assert.False(File.Exists(badFile));
		repository.StoreElement(new XElement("key", "two"), "key-2");
		// While key-2.dat is held open with no sharing, GetAllElements skips it. Once the file is
		// released, both keys are read.
		using (File.Open(Path.Combine(server.Dir, "Data", "data-protection-keys", "key-2.dat"), FileMode.Open, FileAccess.Read, FileShare.None))
		{
			Assert.Equal("one", Assert.Single(repository.GetAllElements()).Value);
		}
		Assert.Equal(2, repository.GetAllElements().Count);
		// A name that would lead outside the key folder is rejected.
		Assert.Throws<InvalidOperationException>(() => repository.StoreElement(new XElement("key"), "../key"));
	}

	/// <summary>
	/// Acts as the next processor in the chain and drops every item, because the tests only look at
	/// the sampling percentage set on the item.
	/// </summary>
	private class Collector : ITelemetryProcessor
	{
		public void Process(ITelemetry item)
		{
		}
	}

	[Fact]
	public void SamplingKeepsSevereTracesAndExcludedCategories()
	{
		// Two kinds of items get a sampling percentage of 100: traces at Warning or above, and
		// items whose category starts with a listed name, ignoring case. All other items stay at
		// null.
		var processor = new ExtendedSamplingTelemetryProcessor(new Collector(), ["Oblatix.Jobs"], SeverityLevel.Warning);
		ITelemetry Process(ITelemetry telemetry)
		{
			processor.Process(telemetry);
			return telemetry;
		}
		TraceTelemetry Trace(SeverityLevel? level, string? category)
		{
			var trace = new TraceTelemetry("message") { SeverityLevel = level };
			if (category != null)
			{
				trace.Properties["CategoryName"] = category;
			}
			return trace;
		}

		Assert.Equal(100, ((ISupportSampling)Process(Trace(SeverityLevel.Error, null))).SamplingPercentage);
		Assert.Null(((ISupportSampling)Process(Trace(SeverityLevel.Information, "Other"))).SamplingPercentage);
		Assert.Null(((ISupportSampling)Process(Trace(null, " "))).SamplingPercentage);
		Assert.Equal(100, ((ISupportSampling)Process(Trace(SeverityLevel.Verbose, "oblatix.jobs.Cleanup"))).SamplingPercentage);
		// The category check applies to request telemetry as well, not only to traces.
		Assert.Equal(100, ((ISupportSampling)Process(new RequestTelemetry { Properties = { ["CategoryName"] = "Oblatix.Jobs" } })).SamplingPercentage);
	}

	[Fact]
	public void JsonConsoleJoinsPiecesIntoOneLineAndIgnoresOtherEntries()
	{
		var console = new StringWriter();
		var output = Console.Out;
		Console.SetOut(console);
		try
		{
			// StdOut pieces are buffered until a NewLine ending and then written as one JSON
			// object per line. Debug entries are dropped, and StdErr is written under its own
			// stream name.
			var json = new JsonSerializedConsoleWriterOutput();
			json.Write(ConsoleWriterEntryType.StdOut, "Server ", ConsoleLineEnding.EmptyString);
			json.Write(ConsoleWriterEntryType.Debug, "ignored", ConsoleLineEnding.NewLine);
			json.Write(ConsoleWriterEntryType.StdOut, "started.", ConsoleLineEnding.NewLine);
			json.Write(ConsoleWriterEntryType.StdErr, "failed", ConsoleLineEnding.NewLine);
		}
		finally
		{
			Console.SetOut(output);
		}

		Assert.Equal(
			"{\"StreamName\":\"StdOut\",\"Contents\":\"Server started.\"}" + Environment.NewLine +
			"{\"StreamName\":\"StdErr\",\"Contents\":\"failed\"}" + Environment.NewLine,
			console.ToString());
	}
}
