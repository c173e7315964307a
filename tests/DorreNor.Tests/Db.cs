/*
 * Gives the tests direct SQL access to the catalogs the service reads, one catalog per test area,
 * chosen by name. Query opens a connection for each call, binds positional arguments as @p0, @p1
 * and so on, and fills a DataTable. Scalar and Insert both go through Query, so all three helpers
 * share the same parameter convention.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace DorreNor.Tests
{
    /// <summary>Seeds and reads the databases of the SQL Server stand-in that the running service uses.</summary>
    public static class Db
    {
        /// <summary>
        /// Only the catalog varies: server, login and options are fixed, so the named catalog must
        /// already exist on that server.
        /// </summary>
        public static string ConnectionString(string db)
        {
            return "Data Source=127.0.0.1,14330;Initial Catalog=" + db + ";User ID=sa;Password=dorrenor;Encrypt=false;Enlist=false";
        }

        static SqlCommand Command(SqlConnection conn, string sql, object[] args)
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            // A null argument is sent as DBNull.Value, so the column receives SQL NULL. For
            // example, Insert with a null RGE_EXTRAIT_NOM stores NULL.
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>Runs sql with args as @p0, @p1, ... and returns its first result set.</summary>
        public static DataTable Query(string db, string sql, params object[] args)
        {
            // SqlDataAdapter.Fill opens a closed connection itself and closes it again, so no
            // explicit Open is needed.
            using (SqlConnection conn = new SqlConnection(ConnectionString(db)))
            using (SqlDataAdapter adapter = new SqlDataAdapter(Command(conn, sql, args)))
            {
                DataTable table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        public static object Scalar(string db, string sql, params object[] args)
        {
            DataTable table = Query(db, sql, args);
            // Null means no row came back. A row whose first cell is NULL returns DBNull.Value
            // instead, and tests compare against each of the two separately.
            return table.Rows.Count == 0 ? null : table.Rows[0][0];
        }

        /// <summary>Inserts one row from name/value pairs and returns its identity.</summary>
        public static int Insert(string db, string table, params object[] namesAndValues)
        {
            // Even positions hold column names and odd positions hold their values. A trailing odd
            // element is dropped because the count is halved. For example, ("CANEVAS_REF",
            // "MS8001") becomes INSERT INTO t (CANEVAS_REF) VALUES (@p0), followed by the identity
            // SELECT.
            string[] names = Enumerable.Range(0, namesAndValues.Length / 2).Select(i => (string)namesAndValues[2 * i]).ToArray();
            object[] values = Enumerable.Range(0, names.Length).Select(i => namesAndValues[2 * i + 1]).ToArray();
            object id = Scalar(db, "INSERT INTO " + table + " (" + string.Join(", ", names) + ") VALUES ("
                + string.Join(", ", names.Select((n, i) => "@p" + i)) + "); SELECT CAST(SCOPE_IDENTITY() AS INT)", values);
            // SCOPE_IDENTITY is NULL when the insert produced no identity; that comes back as
            // DBNull, and the method then returns 0.
            return id is int ? (int)id : 0;
        }
    }
}
