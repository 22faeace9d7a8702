/*
 * Appends timestamped lines to one file and hands out loggers that write to that file for
 * Information level and above. Each write opens, appends to and closes the file under a lock.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Logging
{
	/// <summary>
	/// Appends log lines to one file, and serves as the web host's logger provider for that file.
	/// </summary>
	public class FileLoggerWriter : ILoggerProvider
	{
		private readonly string _path;
		private readonly object _syncRoot = new();

		public FileLoggerWriter(string path)
		{
			_path = path;
		}

		public void WriteLine(string level, string category, string message)
		{
			// The lock keeps lines from this instance from interleaving, and a missing folder is
			// created again before every write.
			lock (_syncRoot)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
				File.AppendAllText(_path, $"{DateTime.UtcNow:O} {level} {category}: {message}{Environment.NewLine}");
			}
		}

		public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

		/// <summary>
		/// There is nothing to release, because no file stays open between writes.
		/// </summary>
		public void Dispose()
		{
		}

		private class FileLogger(FileLoggerWriter writer, string category) : ILogger
		{
			public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

			/// <summary>
			/// Trace and Debug entries are dropped. None is excluded explicitly because it is the
			/// highest level value.
			/// </summary>
			public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information && logLevel != LogLevel.None;

			public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
			{
				if (IsEnabled(logLevel))
				{
					// When an exception is given, its full text follows the message on a new line.
					writer.WriteLine(logLevel.ToString(), category, exception == null ? formatter(state, exception) : formatter(state, exception) + Environment.NewLine + exception);
				}
			}
		}
	}
}
