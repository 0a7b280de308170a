// Stand-in for SQL Server Compact's SqlCeConnection. No registry serves SQL Server Compact and its
// database engine is not rebuilt here: Open says that the .sdf database can't be opened, so only the
// iiko storage in entities.db (System.Data.SQLite) is read.
namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : IDbConnection
    {
        public SqlCeConnection(string connectionString) { ConnectionString = connectionString; }

        public string ConnectionString { get; set; }
        public int ConnectionTimeout => 0;
        public string Database => "";
        public ConnectionState State => ConnectionState.Closed;

        public void Open() =>
            throw new NotSupportedException("SQL Server Compact is not available here: the .sdf database can't be opened (" + ConnectionString + ")");

        public void Close() { }
        public void Dispose() { }

        public IDbTransaction BeginTransaction() => throw new NotSupportedException();
        public IDbTransaction BeginTransaction(IsolationLevel il) => throw new NotSupportedException();
        public void ChangeDatabase(string databaseName) => throw new NotSupportedException();
        public IDbCommand CreateCommand() => throw new NotSupportedException();
    }
}
