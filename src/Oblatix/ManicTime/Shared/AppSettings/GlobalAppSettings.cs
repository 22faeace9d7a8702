using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings
{
	/// <summary>
	/// The server's settings, kept in one JSON file. A snapshot reads the values as they were when it
	/// was taken; an updater changes a copy and commits it to the file, and subscribers hear each commit.
	/// </summary>
	public class GlobalAppSettings
	{
		private readonly string _path;
		private readonly SemaphoreSlim _updateLock = new(1, 1);
		private JObject _values;
		private ImmutableList<Action<IGlobalAppSettingsSnapshot>> _subscribers = ImmutableList<Action<IGlobalAppSettingsSnapshot>>.Empty;

		public GlobalAppSettings(string path)
		{
			_path = Path.GetFullPath(path);
			_values = File.Exists(_path) ? JObject.Parse(File.ReadAllText(_path)) : new JObject();
		}

		/// <summary>
		/// The values as they are now; with scopes, each scope's own values stand over the global ones.
		/// Settings here are always the committed ones, so the two flags change nothing.
		/// </summary>
		public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope[]? scopes = null, bool verifyShared = true, bool allowLiveSettings = true)
		{
			var values = _values;
			foreach (var scope in scopes ?? [])
			{
				if (_values["scopes"]?[scope.Key] is JObject scopeValues)
				{
					values = (JObject)values.DeepClone();
					values.Merge(scopeValues);
				}
			}
			return new Snapshot(values);
		}

		public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => GetSnapshot();

		public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) => GetUpdaterAsync([], null, cancellationToken);

		/// <summary>
		/// An updater for the settings scopes of the current user context, or the global one outside it.
		/// </summary>
		public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken) =>
			GetUpdaterAsync(Users.UserContext.Current?.SettingsScopes ?? [], null, cancellationToken);

		/// <summary>
		/// An updater for the values of the first scope given, or the global values without one.
		/// </summary>
		public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, string? reason, CancellationToken cancellationToken)
		{
			await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
			var root = (JObject)_values.DeepClone();
			var target = root;
			foreach (var scope in scopes.Take(1))
			{
				var scopeValues = root["scopes"] as JObject ?? (JObject)(root["scopes"] = new JObject());
				target = scopeValues[scope.Key] as JObject ?? (JObject)(scopeValues[scope.Key] = new JObject());
			}
			return new Updater(this, root, target);
		}

		public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onCommitted)
		{
			ImmutableInterlocked.Update(ref _subscribers, a => a.Add(onCommitted));
			return System.Reactive.Disposables.Disposable.Create(() => ImmutableInterlocked.Update(ref _subscribers, a => a.Remove(onCommitted)));
		}

		private void Commit(JObject values)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
			File.WriteAllText(_path, values.ToString(Formatting.Indented));
			_values = values;
			var snapshot = GetSnapshot();
			foreach (var subscriber in _subscribers)
			{
				subscriber(snapshot);
			}
		}

		private class Snapshot(JObject values) : IGlobalAppSettingsSnapshot
		{
			public T Get<T>(string key)
			{
				var token = values.SelectToken(key);
				return token == null || token.Type == JTokenType.Null ? default! : token.ToObject<T>()!;
			}
		}

		private class Updater(GlobalAppSettings settings, JObject root, JObject values) : IGlobalAppSettingsUpdater
		{
			/// <summary>
			/// Objects are written under the camelCase names that the dotted keys use.
			/// </summary>
			private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
			{
				ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver { NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy() },
			});

			private bool _disposed;

			public IEnumerable<string> GetAllRootKeys() => values.Properties().Select(a => a.Name).ToArray();

			public void Delete(string key) => values.SelectToken(key)?.Parent?.Remove();

			public T Get<T>(string key) => new Snapshot(values).Get<T>(key);

			public void Set(string key, object? value)
			{
				JObject parent = values;
				var names = key.Split('.');
				for (int i = 0; i < names.Length - 1; i++)
				{
					parent = parent[names[i]] as JObject ?? (JObject)(parent[names[i]] = new JObject());
				}
				parent[names[^1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value, Serializer);
			}

			public Task CommitAsync(CancellationToken cancellationToken = default)
			{
				settings.Commit((JObject)root.DeepClone());
				return Task.CompletedTask;
			}

			public void Dispose()
			{
				if (!_disposed)
				{
					_disposed = true;
					settings._updateLock.Release();
				}
			}
		}
	}

	public interface IGlobalAppSettingsSnapshot
	{
		/// <summary>
		/// The value at a dotted key such as "web.url", or the type's default when it is not set.
		/// </summary>
		T Get<T>(string key);
	}

	public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
	{
		void Set(string key, object? value);

		void Delete(string key);

		IEnumerable<string> GetAllRootKeys();

		Task CommitAsync(CancellationToken cancellationToken = default);
	}
}
