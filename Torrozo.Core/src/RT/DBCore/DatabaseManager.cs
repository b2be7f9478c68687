/*
 * Prepares the PostgreSQL database at start-up and gives the rest of the RT one-shot SQL helpers.
 * Initialize must run first: it creates the database if it is missing, stores the connection
 * string DB uses, and then runs the schema script through DB.
 */
using System.Collections.Generic;
using System.IO;
using Npgsql;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.DBCore
{
    /// <summary>
    /// Creates the database when absent and brings its tables up to date with the SQL script.
    /// </summary>
    public class DatabaseManager
    {
        public void Initialize(string connectionString, string dbName, string sqlScriptFile)
        {
            var builder = new NpgsqlConnectionStringBuilder(connectionString);
            using (var connection = new NpgsqlConnection(builder.ConnectionString))
            {
                connection.Open();
                // Queries over the connection string as given, before any switch of database,
                // because the target database may not exist yet.
                using (var exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @p0", connection))
                {
                    exists.Parameters.AddWithValue("p0", dbName);
                    if (exists.ExecuteScalar() == null)
                    {
                        LOG.Info($"creating database {dbName}");
                        // Embedded double quotes are doubled inside the quoted name, e.g. my"db
                        // becomes "my""db".
                        using (var create = new NpgsqlCommand($"CREATE DATABASE \"{dbName.Replace("\"", "\"\"")}\"", connection))
                            create.ExecuteNonQuery();
                    }
                }
            }
            builder.Database = dbName;
            // Enlist false keeps DB connections out of any ambient System.Transactions
            // transaction.
            builder.Enlist = false;
            DB.ConnectionString = builder.ConnectionString;
            // The script runs on every start, so it has to succeed against an already built
            // database, or Initialize throws.
            DB.Execute(File.ReadAllText(sqlScriptFile));
        }

        public void Terminate()
        {
            NpgsqlConnection.ClearAllPools();
        }
    }

    /// <summary>
    /// SQL on the RT's database; the arguments are bound as @p0, @p1, ...
    /// </summary>
    public static class DB
    {
        internal static string ConnectionString;

        private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, object[] args)
        {
            var command = new NpgsqlCommand(sql, connection);
            // Argument i binds to @pi, e.g. Execute(sql, 5, null) sets @p0 to 5 and @p1 to SQL
            // NULL.
            for (int i = 0; i < args.Length; i++)
                command.Parameters.AddWithValue("p" + i, args[i] ?? (object)System.DBNull.Value);
            return command;
        }

        public static int Execute(string sql, params object[] args)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                using (var command = Command(connection, sql, args))
                    return command.ExecuteNonQuery();
            }
        }

        public static List<object[]> Query(string sql, params object[] args)
        {
            var rows = new List<object[]>();
            // Every call opens its own pooled connection. All rows are read into memory before it
            // closes, and NULL columns arrive as DBNull.Value.
            using (var connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                using (var command = Command(connection, sql, args))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
            }
            return rows;
        }
    }
}
