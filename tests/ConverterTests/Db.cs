using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

// Converter keeps shared static state and one temp.sdf, so conversions must not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConverterTests
{
    /// <summary>
    /// Test folders and small databases made and read through the SQL Server Compact API.
    /// </summary>
    static class Db
    {
        public static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "ConverterTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static DbConnection Open(string path)
        {
            var connection = new SqlCeProviderFactory().CreateConnection();
            connection.ConnectionString = "Data Source=\"" + path + "\";";
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Runs one statement, creating the database first when it does not exist. The values are
        /// bound to @p0, @p1 and so on.
        /// </summary>
        public static void Exec(string path, string sql, params object[] values)
        {
            if (!File.Exists(path)) new SqlCeEngine("Data Source=\"" + path + "\";").CreateDatabase();
            using (var connection = Open(path))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                for (var i = 0; i < values.Length; i++)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "@p" + i;
                    parameter.Value = values[i];
                    command.Parameters.Add(parameter);
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The result as text: values joined by ",", rows by "|", NULL as "NULL", binary as base64.
        /// </summary>
        public static string Rows(string path, string sql)
        {
            using (var connection = Open(path))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                var table = new DataTable();
                table.Load(command.ExecuteReader());
                return string.Join("|", table.Rows.Cast<DataRow>().Select(row => string.Join(",", row.ItemArray.Select(value =>
                    value == DBNull.Value ? "NULL" : value is byte[] ? Convert.ToBase64String((byte[])value) : Convert.ToString(value, CultureInfo.InvariantCulture)))));
            }
        }
    }
}
