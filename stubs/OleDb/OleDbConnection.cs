// Stand-in for System.Data.OleDb.OleDbConnection, which Mono does not implement: the program's
// SQL Server connection string is read and the work is handed to PostgreSQL through Npgsql.
using System.Data.Common;
using Npgsql;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : DbConnection
    {
        private readonly string connectionString;
        private readonly NpgsqlConnection connection;

        public event OleDbInfoMessageEventHandler InfoMessage;

        /// <summary>
        /// Data Source is a host name or a socket folder, Initial Catalog the database; without
        /// User Id (Integrated security) the operating system's user logs in with no password.
        /// </summary>
        public OleDbConnection(string connectionString)
        {
            this.connectionString = connectionString;
            var oleDb = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var postgres = new NpgsqlConnectionStringBuilder
            {
                Host = Value(oleDb, "Data Source"),
                Database = Value(oleDb, "Initial Catalog"),
                Username = Value(oleDb, "User Id") ?? Environment.UserName,
                Password = Value(oleDb, "Password"),
                ApplicationName = Value(oleDb, "Application Name"),
                // Each connection is a session of its own that ends when it is disposed.
                Pooling = false,
            };
            connection = new NpgsqlConnection(postgres.ConnectionString);
            connection.Notice += (sender, e) =>
            {
                // NOTICE and INFO are what PRINT is to SQL Server: native error 0. A WARNING gets
                // 50000, the number SQL Server gives a message raised by a script.
                var severity = e.Notice.InvariantSeverity ?? e.Notice.Severity;
                var nativeError = severity == "NOTICE" || severity == "INFO" ? 0 : 50000;
                InfoMessage?.Invoke(this, new OleDbInfoMessageEventArgs(new OleDbError(e.Notice.MessageText, nativeError)));
            };
        }

        private static string Value(DbConnectionStringBuilder builder, string key)
        {
            return builder.TryGetValue(key, out var value) ? (string)value : null;
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            set { throw new NotSupportedException(); }
        }

        public override string Database => connection.Database;

        public override string DataSource => connection.DataSource;

        public override string ServerVersion => connection.ServerVersion;

        public override ConnectionState State => connection.State;

        public override void ChangeDatabase(string databaseName) => connection.ChangeDatabase(databaseName);

        public override void Open() => connection.Open();

        public override void Close() => connection.Close();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => connection.BeginTransaction(isolationLevel);

        protected override DbCommand CreateDbCommand() => new OleDbCommand(connection.CreateCommand());

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                connection.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
