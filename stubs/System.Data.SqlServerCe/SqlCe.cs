// Stand-in for System.Data.SqlServerCe (SQL Server Compact 3.5), which is Windows-only and can't be
// had here. It holds only what ConverterLib calls and hands the real work on to SQLite through
// Mono.Data.Sqlite, so a .sdf file made by it is an SQLite database.
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// The options argument is ignored and every call runs a VACUUM, whereas SQL Server Compact
    /// uses the RepairOption to choose how corrupted rows are recovered.
    /// </summary>
    public enum RepairOption
    {
        RecoverCorruptedRows
    }

    public class SqlCeEngine : IDisposable
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        private static string DataSource(string connectionString)
        {
            var builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            return (string)builder["Data Source"];
        }

        public void CreateDatabase()
        {
            var path = DataSource(connectionString);
            if (File.Exists(path)) throw new IOException("The database file already exists: " + path);
            SqliteConnection.CreateFile(path);
        }

        /// <summary>
        /// Rebuilds the database file (SQLite's VACUUM). A file that is not a database fails.
        /// </summary>
        public void Repair(string connectionString, RepairOption options)
        {
            var cs = connectionString ?? this.connectionString;
            var path = DataSource(cs);
            if (!File.Exists(path)) throw new FileNotFoundException("The database file cannot be found.", path);
            using (var connection = new SqliteConnection(cs))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = "VACUUM";
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// SQLite's own connection, parameter, adapter and command builder, with a command that
    /// understands INFORMATION_SCHEMA.TABLES.
    /// </summary>
    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public override DbConnection CreateConnection()
        {
            return SqliteFactory.Instance.CreateConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new SqlCeCommand();
        }

        public override DbParameter CreateParameter()
        {
            return SqliteFactory.Instance.CreateParameter();
        }

        public override DbDataAdapter CreateDataAdapter()
        {
            return SqliteFactory.Instance.CreateDataAdapter();
        }

        public override DbCommandBuilder CreateCommandBuilder()
        {
            return SqliteFactory.Instance.CreateCommandBuilder();
        }
    }

    /// <summary>
    /// Wraps a SqliteCommand. SQLite has no INFORMATION_SCHEMA, so INFORMATION_SCHEMA.TABLES in
    /// the command text is read from sqlite_master instead.
    /// </summary>
    internal class SqlCeCommand : DbCommand
    {
        private static readonly Regex InformationSchemaTables = new Regex(@"INFORMATION_SCHEMA\.TABLES", RegexOptions.IgnoreCase);
        private readonly SqliteCommand command = new SqliteCommand();

        public override string CommandText
        {
            get { return command.CommandText; }
            // The subquery has only a TABLE_NAME column, whereas SQL Server Compact's
            // INFORMATION_SCHEMA.TABLES also has columns such as TABLE_TYPE. It also lists every
            // row of sqlite_master of type table, including SQLite's own sqlite_ tables.
            set { command.CommandText = InformationSchemaTables.Replace(value, "(SELECT name AS TABLE_NAME FROM sqlite_master WHERE type = 'table')"); }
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
            set { command.Connection = (SqliteConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return command.Parameters; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return command.Transaction; }
            set { command.Transaction = (SqliteTransaction)value; }
        }

        public override void Cancel()
        {
            command.Cancel();
        }

        public override void Prepare()
        {
            command.Prepare();
        }

        protected override DbParameter CreateDbParameter()
        {
            return command.CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return command.ExecuteReader(behavior);
        }

        public override int ExecuteNonQuery()
        {
            return command.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return command.ExecuteScalar();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) command.Dispose();
            base.Dispose(disposing);
        }
    }
}
