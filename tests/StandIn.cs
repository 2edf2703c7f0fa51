using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in of stubs/ with the shipped schema, on the port of the
    /// DordaRiaDataBase connection string in App.config, and stops it after the tests.
    /// </summary>
    public class StandIn : IDisposable
    {
        public static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["DordaRiaDataBase"].ConnectionString;

        /// <summary>The configured string pointed at a port of this machine where no server listens.</summary>
        public static readonly string Unreachable = new SqlConnectionStringBuilder(ConnectionString) { DataSource = "127.0.0.1,1", ConnectTimeout = 2 }.ConnectionString;

        private readonly Process server;

        public StandIn()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root);
            }
            string program = Directory.GetFiles(Path.Combine(root, "stubs", "SqlServerStandIn", "bin"), "SqlServerStandIn.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            string port = new SqlConnectionStringBuilder(ConnectionString).DataSource.Split(',')[1];
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + program + "\" " + port + " \"" + Path.Combine(root, "src", "Database", "Database.sql") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            if (server.StandardOutput.ReadLine() == null)
            {
                throw new InvalidOperationException("the SQL Server stand-in did not start");
            }
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
        }

        /// <summary>Runs sql with the given parameter values (@p0, @p1, ...) and returns the first column of the first row.</summary>
        public static object Scalar(string sql, params object[] values)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>Makes table name (Id INT PRIMARY KEY, Name, Amount) with rows Id 1..rows, Name "Name{Id}", Amount Id * 10.</summary>
        public static void CreateTable(string name, int rows)
        {
            Scalar("CREATE TABLE " + name + " (Id INT PRIMARY KEY, Name NVARCHAR(50), Amount INT)");
            for (int id = 1; id <= rows; id++)
            {
                Scalar("INSERT INTO " + name + " (Id, Name, Amount) VALUES (@p0, @p1, @p2)", id, "Name" + id, id * 10);
            }
        }

        /// <summary>The Id column of table's rows.</summary>
        public static int[] Ids(DataTable table)
        {
            return table.Rows.Cast<DataRow>().Select(row => Convert.ToInt32(row["Id"])).ToArray();
        }

        /// <summary>Fills command with the statement of commandType ("Insert", "Update" or "Delete") for a table of CreateTable, its parameters bound to the columns.</summary>
        public static SqlCommand SaveCommand(SqlCommand command, string commandType, string table)
        {
            command.CommandText = commandType == "Insert" ? "INSERT INTO " + table + " (Id, Name, Amount) VALUES (@Id, @Name, @Amount)"
                : commandType == "Update" ? "UPDATE " + table + " SET Name = @Name, Amount = @Amount WHERE Id = @Id"
                : "DELETE FROM " + table + " WHERE Id = @Id";
            command.Parameters.Add("@Id", SqlDbType.Int, 0, "Id");
            if (commandType != "Delete")
            {
                command.Parameters.Add("@Name", SqlDbType.NVarChar, 50, "Name");
                command.Parameters.Add("@Amount", SqlDbType.Int, 0, "Amount");
            }
            return command;
        }
    }

    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<StandIn>
    {
    }
}
