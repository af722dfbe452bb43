/*
 * A thin ADO.NET helper around one connection per instance. The connection is opened only for the
 * length of each call and closed again in finally blocks. SQL CE 3.5 gets its factory directly,
 * and any other provider name is looked up among the registered factories. SQL text uses {n}
 * placeholders, which GetCommand turns into provider-specific parameter markers filled from a
 * dictionary keyed "0", "1" and so on. Adapters from GetAdapter carry a command builder, so
 * changes made to a DataTable can be saved with Update.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
    
namespace ConverterLib
{
    class DAL : IDisposable
    {
        private DbProviderFactory factory;

        private readonly string connectionString;
        private readonly string providerName;
        private DbConnection connection;

        public DAL(string connectionString, string providerName)
        {
            this.connectionString = connectionString;
            this.providerName = providerName;

            if (providerName.Equals("System.Data.SqlServerCe.3.5"))
            {
                factory = new SqlCeProviderFactory();
            }
            else
            {
                factory = DbProviderFactories.GetFactory(providerName);
            }

            connection = factory.CreateConnection();
            connection.ConnectionString = this.connectionString;

            // Opening once here makes a wrong connection string or an unusable file fail in the
            // constructor instead of at the first query.
            connection.Open();
            connection.Close();
        }

        // params
        private DbParameter GetParameter(string parameterName, object value)
        {
            var param = factory.CreateParameter();
            param.ParameterName = ParameterFullname(parameterName);
            param.Value = value;
            return param;
        }

        private DbCommand GetCommand(string commandText, IDictionary parameters)
        {
            var command = factory.CreateCommand();
            if (parameters != null)
            {
                // prepare parameters
                var newParams = new string[parameters.Keys.Count];
                int i = 0;

                // Keys name the placeholder they fill ("1" fills {1}), so they are taken in that
                // order and not in the order the dictionary gives.
                foreach (string parameterName in parameters.Keys.Cast<string>().OrderBy(key => int.Parse(key)))
                {
                    // Keys must parse as integers and run 0, 1, 2 without gaps, since the sorted
                    // position picks the format slot. For example, WHERE NAME = {0} with key "0"
                    // becomes WHERE NAME = @0 plus a parameter @0. Without parameters the text is
                    // used as is, so braces in it are not treated as format items.
                    newParams[i] = ParameterPlaceholder(parameterName);
                    command.Parameters.Add(GetParameter(parameterName, parameters[parameterName]));
                    i++;
                }
                // set parameters
                command.CommandText = string.Format(commandText, newParams);
            }
            else
            {
                command.CommandText = commandText;
            }

            return command;
        }

        /// <summary>
        /// This is the marker written into the SQL text: @ or : followed by the name, or a bare ?
        /// for ODBC and OLE DB. Those two bind by position, so they rely on the ordering in
        /// GetCommand; unknown providers get @.
        /// </summary>
        private string ParameterPlaceholder(string paramName)
        {
            switch (providerName)
            {
                case "System.Data.SqlServerCe":
                case "System.Data.SqlServerCe.3.5":
                case "System.Data.SqlClient":
                    return "@" + paramName;
                case "System.Data.Odbc":
                case "System.Data.OleDb":
                    return "?";
                case "System.Data.OracleClient":
                    return ":" + paramName;
            }
            return "@" + paramName;
        }

        private string ParameterFullname(string paramName)
        {
            switch (providerName)
            {
                case "System.Data.SqlServerCe":
                case "System.Data.SqlServerCe.3.5":
                case "System.Data.SqlClient":
                case "System.Data.Odbc":
                case "System.Data.OleDb":
                    return "@" + paramName;
                case "System.Data.OracleClient":
                    return ":" + paramName;
            }
            return "@" + paramName;
        }

        // Reader
        public DataTable Query(string commandText, IDictionary parameters)
        {
            var command = GetCommand(commandText, parameters);
            command.Connection = connection;
            connection.Open();
            var table = new DataTable();
            try
            {
                // KeyInfo adds key metadata so the loaded table can get its primary key; the
                // finally block closes the connection even if ExecuteReader throws before any
                // reader exists.
                using (var reader = command.ExecuteReader(CommandBehavior.CloseConnection | CommandBehavior.KeyInfo))
                {
                    table.Load(reader);
                }
            }
            finally
            {
                connection.Close();
                command.Dispose();
            }

            return table;
        }
        
 
        // Scalar
        public object QueryScalar(string commandText, IDictionary parameters)
        {
            var command = GetCommand(commandText, parameters);
            command.Connection = connection;
            connection.Open();
            object value;
            try
            {
                // This is null when the query returns no rows and DBNull when the value is NULL.
                value = command.ExecuteScalar();
            }
            finally
            {
                // po vykonani je nutne command zavrit
                connection.Close();
                command.Dispose();
            }

            return value;
        }

        // NoResult
        public int QueryNoResult(string commandText, IDictionary parameters)
        {
            var command = GetCommand(commandText, parameters);
            command.Connection = connection;

            connection.Open();
            int rows;
            try
            {
                rows = command.ExecuteNonQuery();
            }
            finally
            {
                connection.Close();
                command.Dispose();
            }

            return rows;
        }

        // Schema
        public DataTable QuerySchema(string commandText, IDictionary parameters)
        {
            var command = GetCommand(commandText, parameters);
            command.Connection = connection;
            connection.Open();
            DataTable table;
            try
            {
                using (var reader = command.ExecuteReader(CommandBehavior.CloseConnection | CommandBehavior.KeyInfo))
                {
                    // Only column metadata is returned; no rows are read.
                    table = reader.GetSchemaTable();
                }
            }
            finally
            {
                connection.Close();
                command.Dispose();
            }

            return table;
        }
         
        // Control
        public int ClearTable(string tableName)
        {
            return QueryNoResult("DELETE FROM " + tableName, null);
        }
      
        public DataTable GetAllTables()
        {
            var commandText = "SELECT table_name as NAME FROM INFORMATION_SCHEMA.Tables";

            return Query(commandText, null);
        }

        public bool HasTable(string tableName)
        {
            try
            {
                var parameters = new Hashtable { { "0", tableName } };
                var count = QueryScalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = {0}", parameters);
                // Any error counts as a missing table, and the connection is closed if the failure
                // left it open.
                return count != null && count != DBNull.Value && Convert.ToInt32(count) > 0;
            }
            catch (Exception)
            {
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                return false;
            }
        }

        public DataTable GetEmptyTable(string tableName)
        {
            // WHERE 1=2 matches no row, so only the columns come back.
            return Query("SELECT * FROM " + tableName + " WHERE 1=2", null);
        }

        public DbDataAdapter GetAdapter(string selectCommand, IDictionary parameters)
        {
            var adapter = factory.CreateDataAdapter();
            var builder = factory.CreateCommandBuilder();
            
            var command = GetCommand(selectCommand, parameters);
            command.Connection = connection;

            // The builder generates INSERT, UPDATE and DELETE commands from the SELECT when Update
            // runs. The connection stays closed here, and the adapter opens and closes it itself
            // during Fill and Update.
            builder.DataAdapter = adapter;
            adapter.SelectCommand = command;
            
            return adapter;
        }

        #region static

        public static DAL CreateMSSQLCeDB(string path)
        {
            if (File.Exists(path)) File.Delete(path);
            // The path is quoted so it stays a single value in the connection string, and any
            // existing file was deleted above, so each call starts from an empty database.
            var str = "Data Source=\"" + path + "\";";
            var engine = new SqlCeEngine(str);
            engine.CreateDatabase();
            engine.Dispose();
            return new DAL(str, "System.Data.SqlServerCe.3.5");
        }
        
        #endregion

        public void Dispose()
        {
            if (connection != null)
            {
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                connection.Dispose();
            }
            // The connection and the factory are dropped here, so the instance cannot be used
            // after Dispose.
            connection = null;
            factory = null;
        }
    }
}
