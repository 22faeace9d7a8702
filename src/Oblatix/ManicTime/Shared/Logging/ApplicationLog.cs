using System;
using System.Globalization;

namespace Oblatix.ManicTime.Shared.Logging
{
	/// <summary>
	/// The application's own log lines, written to the log file once Initialize has named it.
	/// </summary>
	public static class ApplicationLog
	{
		private static FileLoggerWriter? _writer;

		public static void Initialize(FileLoggerWriter writer) => _writer = writer;

		public static void WriteInfo(string format, params object[] args) =>
			_writer?.WriteLine("Information", "Application", args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));

		public static void WriteInfo(object entry) => _writer?.WriteLine("Information", "Application", entry.ToString()!);

		public static void WriteError(Exception ex) => _writer?.WriteLine("Error", "Application", ex.ToString());
	}
}
