// Stand-in for System.Data.OleDb.OleDbCommand (see OleDbConnection.cs): it holds Npgsql's command
// and hands it the work, except a batch that is only USE, which PostgreSQL does not know.
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;

namespace System.Data.OleDb
{
    public sealed class OleDbCommand : DbCommand
    {
        private static readonly Regex Use = new Regex(@"^\s*USE\s+(?:\[(?<name>[^\]]+)\]|(?<name>[^\s;]+))\s*;?\s*$", RegexOptions.IgnoreCase);

        private readonly NpgsqlCommand command;

        internal OleDbCommand(NpgsqlCommand command)
        {
            this.command = command;
        }

        public override string CommandText
        {
            get { return command.CommandText; }
            set { command.CommandText = value; }
        }

        public override int CommandTimeout
        {
            get { return command.CommandTimeout; }
            set { command.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return command.CommandType; }
            set { command.CommandType = value; }
        }

        public override bool DesignTimeVisible
        {
            get { return command.DesignTimeVisible; }
            set { command.DesignTimeVisible = value; }
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return command.UpdatedRowSource; }
            set { command.UpdatedRowSource = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return command.Connection; }
            // Setting the connection throws in this stub, unlike System.Data.OleDb, where
            // Connection can be set on a command; here a command gets its connection only through
            // OleDbConnection's CreateCommand.
            set { throw new NotSupportedException(); }
        }

        protected override DbParameterCollection DbParameterCollection => command.Parameters;

        protected override DbTransaction DbTransaction
        {
            get { return command.Transaction; }
            set { command.Transaction = (NpgsqlTransaction)value; }
        }

        public override void Cancel() => command.Cancel();

        protected override DbParameter CreateDbParameter() => command.CreateParameter();

        /// <summary>
        /// As SQL Server does, a batch that is only "USE name" or "USE [name]" moves the connection
        /// to that database (Npgsql reopens it there) and returns no rows.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var use = Use.Match(command.CommandText);
            if (!use.Success)
            {
                return command.ExecuteReader(behavior);
            }
            command.Connection.ChangeDatabase(use.Groups["name"].Value);
            return new DataTable().CreateDataReader();
        }

        public override int ExecuteNonQuery() => command.ExecuteNonQuery();

        public override object ExecuteScalar() => command.ExecuteScalar();

        public override void Prepare() => command.Prepare();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                command.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
