// Stand-in for Oracle.ManagedDataAccess.Client (Oracle's managed ADO.NET provider), which is not served for net48 here.
// No Oracle client or server exists on this machine: Open() and ExecuteReader() throw an OracleException saying so,
// which the callers (networksettings ListORACLEDB/ListORACLETables, MainForm's export) catch and show.
using System.Collections.Generic;
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
	public sealed class OracleException : DbException
	{
		public OracleException(string message) : base(message) { }
	}

	public sealed class OracleConnection : IDisposable
	{
		internal const string NotAvailable = "No Oracle client or server is available (Oracle.ManagedDataAccess stand-in): cannot connect";

		public OracleConnection(string connectionString) { ConnectionString = connectionString; }

		public string ConnectionString { get; set; }

		public void Open() => throw new OracleException(NotAvailable + ".");

		public void Dispose() { }
	}

	public sealed class OracleParameter
	{
		public OracleParameter(string parameterName, object value) { ParameterName = parameterName; Value = value; }

		public string ParameterName { get; set; }

		public object Value { get; set; }
	}

	public sealed class OracleParameterCollection : List<OracleParameter> { }

	public sealed class OracleCommand : IDisposable
	{
		public OracleCommand(string commandText, OracleConnection connection) { CommandText = commandText; Connection = connection; }

		public string CommandText { get; set; }

		public OracleConnection Connection { get; set; }

		public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

		public OracleDataReader ExecuteReader() => throw new OracleException(OracleConnection.NotAvailable + ": " + CommandText);

		public int ExecuteNonQuery() => throw new OracleException(OracleConnection.NotAvailable + ": " + CommandText);

		public void Dispose() { }
	}

	// Never made: ExecuteReader always throws. Here so the callers' reader code compiles.
	public sealed class OracleDataReader : IDisposable
	{
		private OracleDataReader() { }

		public object this[string name] => throw new IndexOutOfRangeException(name);

		public bool Read() => false;

		public string GetString(int ordinal) => throw new IndexOutOfRangeException(ordinal.ToString());

		public void Dispose() { }
	}
}
