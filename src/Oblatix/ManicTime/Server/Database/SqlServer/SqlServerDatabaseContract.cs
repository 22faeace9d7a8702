namespace Oblatix.ManicTime.Server.Database.SqlServer
{
	/// <summary>
	/// Names of the SQL Server tables and columns, and the parameter names that go with them.
	/// </summary>
	public static class SqlServerDatabaseContract
	{
		public const string Users = "Users";

		public static TableRef Ref(string table) => new(table);

		public record TableRef(string Table)
		{
			public string Name => $"dbo.{Table}";

			public ColumnRef ColumnRef(string column) => new(column);
		}

		public record ColumnRef(string Column)
		{
			public string Name => Column;

			public string ParameterName => Column;
		}
	}
}
