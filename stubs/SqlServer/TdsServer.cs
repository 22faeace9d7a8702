// Stand-in for SQL Server: a small console program that speaks as much of the TDS protocol as
// Microsoft.Data.SqlClient needs for the server's statements (pre-login, login, plain batches,
// sp_executesql with parameters) and runs each statement on one SQLite file. A new file first gets
// the schema script; the T-SQL spellings that SQLite does not take are rewritten here.
// Start: dotnet run --project stubs/SqlServer -- PORT DATABASE_FILE SCHEMA_SCRIPT
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
	public sealed class TdsServer : IDisposable
	{
		private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
		private readonly string _connectionString;
		private readonly TcpListener _listener;

		public TdsServer(int port, string databasePath, string schemaPath)
		{
			_connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
			if (!File.Exists(databasePath))
			{
				using var connection = new SqliteConnection(_connectionString);
				connection.Open();
				using var command = new SqliteCommand(Rewrite(File.ReadAllText(schemaPath)), connection);
				command.ExecuteNonQuery();
			}
			_listener = new TcpListener(IPAddress.Loopback, port);
			_listener.Start();
			_ = AcceptAsync();
		}

		public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

		public static void Main(string[] args)
		{
			using var server = new TdsServer(int.Parse(args[0]), args[1], args[2]);
			Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
			Thread.Sleep(Timeout.Infinite);
		}

		public void Dispose() => _listener.Stop();

		private async Task AcceptAsync()
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
				}
				catch (Exception e) when (e is SocketException or ObjectDisposedException)
				{
					return;
				}
				_ = Task.Run(() => Serve(client));
			}
		}

		private void Serve(TcpClient client)
		{
			using (client)
			using (var stream = client.GetStream())
			using (var connection = new SqliteConnection(_connectionString))
			{
				connection.Open();
				var packetSize = 4096;
				while (ReadMessage(stream) is { } message)
				{
					var (type, body) = message;
					var answer = new MemoryStream();
					var writer = new BinaryWriter(answer);
					switch (type)
					{
						case 0x12:
							WritePreLogin(writer);
							break;
						case 0x10:
							packetSize = BitConverter.ToInt32(body, 8);
							// Any login is accepted: unlike SQL Server, this stub never checks the
							// user name or password.
							WriteLoginAck(writer);
							break;
						case 0x01:
						case 0x03:
							try
							{
								Execute(connection, writer, body, type == 0x03);
							}
							catch (Exception e)
							{
								answer.SetLength(0);
								WriteError(writer, e.Message, type == 0x03);
							}
							break;
						// Any other message type closes the connection without an answer, whereas
						// SQL Server answers, for example, a cancel (attention) request.
						default:
							return;
					}
					Send(stream, answer.ToArray(), packetSize);
				}
			}
		}

		/// <summary>
		/// A whole message, joined from its packets, or null when the client has gone.
		/// </summary>
		private static (byte Type, byte[] Body)? ReadMessage(Stream stream)
		{
			var body = new MemoryStream();
			var header = new byte[8];
			do
			{
				if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8)
				{
					return null;
				}
				var data = new byte[(header[2] << 8 | header[3]) - 8];
				stream.ReadExactly(data);
				body.Write(data);
			} while ((header[1] & 0x01) == 0);
			return (header[0], body.ToArray());
		}

		private static void Send(Stream stream, byte[] data, int packetSize)
		{
			byte id = 1;
			var offset = 0;
			do
			{
				var length = Math.Min(packetSize - 8, data.Length - offset);
				var last = offset + length == data.Length;
				stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
				stream.Write(data, offset, length);
				offset += length;
			} while (offset < data.Length);
		}

		private static void WritePreLogin(BinaryWriter writer)
		{
			// VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
			byte[][] options = [[16, 0, 0x07, 0xD0, 0, 0], [2], [0], [], [0]];
			// Unlike SQL Server, this stub never offers encryption, so a client that insists on an
			// encrypted connection cannot use it.
			var offset = options.Length * 5 + 1;
			for (var i = 0; i < options.Length; i++)
			{
				writer.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
				offset += options[i].Length;
			}
			writer.Write((byte)0xFF);
			foreach (var option in options)
			{
				writer.Write(option);
			}
		}

		private static void WriteLoginAck(BinaryWriter writer)
		{
			writer.Write((byte)0xE3); // ENVCHANGE: SQL collation
			writer.Write((ushort)(3 + Collation.Length));
			writer.Write(new byte[] { 7, (byte)Collation.Length });
			writer.Write(Collation);
			writer.Write((byte)0);
			var name = Encoding.Unicode.GetBytes("SQL Server stand-in");
			writer.Write((byte)0xAD); // LOGINACK
			writer.Write((ushort)(10 + name.Length));
			writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
			writer.Write(name);
			writer.Write(new byte[] { 16, 0, 0, 0 });
			WriteDone(writer, 0xFD, 0, 0, 0);
		}

		private static void WriteDone(BinaryWriter writer, byte token, ushort status, ushort command, long count)
		{
			writer.Write(token);
			writer.Write(status);
			writer.Write(command);
			writer.Write(count);
		}

		private static void WriteError(BinaryWriter writer, string message, bool rpc)
		{
			var text = Encoding.Unicode.GetBytes(message);
			writer.Write((byte)0xAA);
			writer.Write((ushort)(14 + text.Length));
			// Every failure goes out with the same fixed error number and class and with SQLite's
			// own message text. SQL Server instead sends its own number and text for each kind of
			// error.
			writer.Write(50000);
			writer.Write(new byte[] { 1, 16 });
			writer.Write((ushort)message.Length);
			writer.Write(text);
			writer.Write(new byte[] { 0, 0 }); // server and procedure names
			writer.Write(1);
			WriteDone(writer, rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
		}

		/// <summary>
		/// Runs a batch, or an sp_executesql call with its parameters, and writes its rows and counts.
		/// </summary>
		private static void Execute(SqliteConnection connection, BinaryWriter writer, byte[] body, bool rpc)
		{
			var reader = new BinaryReader(new MemoryStream(body));
			reader.BaseStream.Position = reader.ReadInt32(); // ALL_HEADERS
			using var command = connection.CreateCommand();
			if (!rpc)
			{
				command.CommandText = Encoding.Unicode.GetString(reader.ReadBytes(body.Length - (int)reader.BaseStream.Position));
			}
			else
			{
				// SQL Server runs any stored procedure by RPC, but here every procedure other than
				// sp_executesql ends in an error.
				if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
				{
					throw new NotSupportedException("Only sp_executesql is supported.");
				}
				reader.ReadUInt16(); // option flags
				var values = new List<(string Name, object Value)>();
				while (reader.BaseStream.Position < body.Length)
				{
					var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
					reader.ReadByte(); // status
					values.Add((name, ReadValue(reader)));
				}
				command.CommandText = (string)values[0].Value;
				foreach (var (name, value) in values.Skip(2))
				{
					command.Parameters.AddWithValue(name, value);
				}
			}
			command.CommandText = Rewrite(command.CommandText);
			var done = rpc ? (byte)0xFF : (byte)0xFD;
			using (var rows = command.ExecuteReader())
			{
				do
				{
					if (rows.FieldCount > 0)
					{
						WriteRows(writer, rows, done);
					}
				} while (rows.NextResult());
				WriteDone(writer, done, (ushort)(rows.RecordsAffected < 0 ? 0 : 0x10), 0, Math.Max(rows.RecordsAffected, 0));
			}
			if (rpc)
			{
				writer.Write((byte)0x79); // RETURNSTATUS
				writer.Write(0);
				WriteDone(writer, 0xFE, 0, 0, 0);
			}
		}

		private static object ReadValue(BinaryReader reader)
		{
			var type = reader.ReadByte();
			switch (type)
			{
				case 0x26: // INTN
					reader.ReadByte();
					return reader.ReadByte() switch { 0 => DBNull.Value, 1 => reader.ReadByte(), 2 => reader.ReadInt16(), 4 => reader.ReadInt32(), _ => reader.ReadInt64() };
				case 0x68: // BITN
					reader.ReadByte();
					return reader.ReadByte() == 0 ? DBNull.Value : reader.ReadByte() != 0;
				case 0x6F: // DATETIMN: days since 1900-01-01, then 1/300 s
					reader.ReadByte();
					return reader.ReadByte() == 0 ? DBNull.Value : new DateTime(1900, 1, 1).AddDays(reader.ReadInt32()).AddTicks(reader.ReadUInt32() * TimeSpan.TicksPerSecond / 300);
				case 0xE7: // NVARCHAR, or NVARCHAR(MAX) in chunks
					var maxLength = reader.ReadUInt16();
					reader.ReadBytes(Collation.Length);
					if (maxLength != 0xFFFF)
					{
						var length = reader.ReadUInt16();
						return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(length));
					}
					if (reader.ReadUInt64() == ulong.MaxValue)
					{
						return DBNull.Value;
					}
					var text = new MemoryStream();
					for (int chunk; (chunk = reader.ReadInt32()) != 0;)
					{
						text.Write(reader.ReadBytes(chunk));
					}
					return Encoding.Unicode.GetString(text.ToArray());
				case 0x63: // NTEXT, as a long statement comes
					reader.ReadBytes(4 + Collation.Length);
					var textLength = reader.ReadInt32();
					return textLength < 0 ? DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(textLength));
				default:
					throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported.");
			}
		}

		/// <summary>
		/// COLMETADATA with each column's type from its declared SQLite type (int, bit, datetime2 or
		/// nvarchar), the rows, and DONE.
		/// </summary>
		private static void WriteRows(BinaryWriter writer, SqliteDataReader rows, byte done)
		{
			// The wire type is chosen by how the declared type name starts. A column declared
			// bigint therefore goes out as nvarchar, and every int column as a 4-byte int, whereas
			// SQL Server sends each column's own type.
			var types = Enumerable.Range(0, rows.FieldCount).Select(i => rows.GetDataTypeName(i).ToLowerInvariant() switch
			{
				var a when a.StartsWith("int") => (byte)0x26,
				"bit" => (byte)0x68,
				var a when a.StartsWith("datetime") => (byte)0x2A,
				_ => (byte)0xE7,
			}).ToArray();
			writer.Write((byte)0x81);
			writer.Write((ushort)types.Length);
			for (var i = 0; i < types.Length; i++)
			{
				writer.Write(0);
				writer.Write((ushort)0x0009);
				writer.Write(types[i]);
				if (types[i] == 0xE7)
				{
					writer.Write((ushort)8000);
					writer.Write(Collation);
				}
				else
				{
					writer.Write((byte)(types[i] == 0x26 ? 4 : types[i] == 0x68 ? 1 : 7));
				}
				var name = rows.GetName(i);
				writer.Write((byte)name.Length);
				writer.Write(Encoding.Unicode.GetBytes(name));
			}
			long count = 0;
			for (; rows.Read(); count++)
			{
				writer.Write((byte)0xD1);
				for (var i = 0; i < types.Length; i++)
				{
					if (rows.IsDBNull(i))
					{
						writer.Write(types[i] == 0xE7 ? new byte[] { 0xFF, 0xFF } : [0]);
					}
					else if (types[i] == 0x26)
					{
						writer.Write((byte)4);
						writer.Write(rows.GetInt32(i));
					}
					else if (types[i] == 0x68)
					{
						writer.Write((byte)1);
						writer.Write(rows.GetBoolean(i));
					}
					else if (types[i] == 0x2A)
					{
						// 100 ns units since midnight in 5 bytes, days since 0001-01-01 in 3
						var value = rows.GetDateTime(i);
						writer.Write((byte)8);
						writer.Write(BitConverter.GetBytes(value.TimeOfDay.Ticks), 0, 5);
						writer.Write(BitConverter.GetBytes(value.Date.Ticks / TimeSpan.TicksPerDay), 0, 3);
					}
					else
					{
						var text = Encoding.Unicode.GetBytes(rows.GetString(i));
						writer.Write((ushort)text.Length);
						writer.Write(text);
					}
				}
			}
			WriteDone(writer, done, 0x11, 0xC1, count);
		}

		/// <summary>
		/// The T-SQL spellings that SQLite does not take: the dbo schema, (max) lengths and identity columns.
		/// </summary>
		private static string Rewrite(string sql)
		{
			// Only these three rewrites are made; any other T-SQL that SQLite does not accept
			// fails and comes back as an error.
			sql = Regex.Replace(sql, @"\bdbo\.", "", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, @"\(max\)", "", RegexOptions.IgnoreCase);
			return Regex.Replace(sql, @"\bint\s+identity\s*\(\s*1\s*,\s*1\s*\)", "integer", RegexOptions.IgnoreCase);
		}
	}
}
