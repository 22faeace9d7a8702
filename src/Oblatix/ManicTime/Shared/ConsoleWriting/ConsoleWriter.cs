/*
 * Routes console output through a replaceable static Output. The plain output writes StdErr
 * entries to standard error and the rest to standard output, and adds a newline unless EmptyString
 * is requested.
 */
using System;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
	/// <summary>
	/// Writes the server's console lines through one output, plain text unless a start argument asks
	/// for JSON.
	/// </summary>
	public static class ConsoleWriter
	{
		/// <summary>
		/// Shared by the whole process; replacing it affects every write after the change.
		/// </summary>
		public static IConsoleWriterOutput Output { get; set; } = new PlainConsoleWriterOutput();

		public static void Info(string text) => Output.Write(ConsoleWriterEntryType.StdOut, text, ConsoleLineEnding.NewLine);
	}

	public interface IConsoleWriterOutput
	{
		void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
	}

	public enum ConsoleWriterEntryType
	{
		StdOut,
		StdErr,
		Debug
	}

	public enum ConsoleLineEnding
	{
		NewLine,
		EmptyString
	}

	public class PlainConsoleWriterOutput : IConsoleWriterOutput
	{
		public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
		{
			var writer = entryType == ConsoleWriterEntryType.StdErr ? Console.Error : Console.Out;
			writer.Write(lineEnding == ConsoleLineEnding.NewLine ? entry + Environment.NewLine : entry);
		}
	}
}
