/*
 * Writes console output as one JSON object per completed line, holding the stream name and the
 * text. Pieces written without a newline are buffered until a NewLine entry arrives. The lock
 * guards that shared buffer, so concurrent writers cannot interleave pieces.
 */
using System;
using System.Text;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
	public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
	{
		private readonly object _syncRoot = new object();
		private readonly StringBuilder _continueOutputBuffer = new StringBuilder();
		public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
		{
			lock (_syncRoot)
			{
				// Entries of any other type are dropped before the buffer is touched.
				if (entryType != ConsoleWriterEntryType.StdOut && entryType != ConsoleWriterEntryType.StdErr)
				{
					return;
				}
				_continueOutputBuffer.Append(entry);
				switch (lineEnding)
				{
					case ConsoleLineEnding.NewLine:
						Console.WriteLine(
							Newtonsoft.Json.JsonConvert.SerializeObject(
								new { StreamName = entryType.ToString(), Contents = _continueOutputBuffer.ToString() }, 
								Newtonsoft.Json.Formatting.None));
						_continueOutputBuffer.Clear();
						break;
					// The text stays buffered. A later NewLine entry from either stream flushes it
					// under that entry's stream name.
					case ConsoleLineEnding.EmptyString:
						break;
					default:
						throw new ArgumentOutOfRangeException("lineEnding", lineEnding, null);
				}
			}
		}
	}
}
