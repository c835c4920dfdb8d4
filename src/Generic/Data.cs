/*
 * Shared data plumbing. Error describes one validation problem, two static holders carry the
 * server name and the application name, and MySQLConnection reads and writes rows by reflection.
 * Each helper opens its own connection from the App.config connection string named AppName, except
 * Insert, which runs on the caller's transaction so that several inserts commit or roll back
 * together. Read maps columns to properties, and Insert caches each table's column list once per
 * process and writes the generated key back.
 */
namespace LanviTia.Generic.Data
{
    public enum ErrorTypes
    {
        General
    }

    public class Error
    {
        public int ErrorNumber { get; set; }
        public string ErrorDescription { get; set; }
        public ErrorTypes ErrorType { get; set; }
    }
}

namespace LanviTia.Generic.Data.DataAccess
{
    public static class CustomConnectionFactory
    {
        /// <summary>
        /// MySQLConnection.Open puts this into placeholder {0} of the connection string.
        /// </summary>
        public static string ServerName { get; set; }
    }
}

namespace LanviTia.Generic.Data.DataAccess.MsSQL
{
    public static class MsSQLConnection
    {
        public static string AppName { get; set; }
    }
}

namespace LanviTia.Generic.Data.DataAccess.MySQL
{
    using MySqlConnector;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Opens connections to the database AppName on CustomConnectionFactory.ServerName, and maps
    /// rows to the properties of the same name and back. A type is stored in the table of its name.
    /// </summary>
    public static class MySQLConnection
    {
        /// <summary>
        /// Column names per table, read once per process by Insert; later schema changes are not
        /// seen while the process runs.
        /// </summary>
        private static readonly Dictionary<string, List<string>> columns = new Dictionary<string, List<string>>();
        public static string AppName { get; set; }

        public static MySqlConnection Open()
        {
            // The configured connection string is a format string: {0} takes the server name and
            // {1} takes AppName, so both statics must be set before the first call.
            var c = new MySqlConnection(string.Format(ConfigurationManager.ConnectionStrings[AppName].ConnectionString, CustomConnectionFactory.ServerName, AppName));
            c.Open();
            return c;
        }

        private static MySqlCommand Command(MySqlConnection c, MySqlTransaction tx, string sql, params object[] values)
        {
            var cmd = new MySqlCommand(sql, c, tx);
            // Values bind by position as @p0, @p1 and so on, which is how callers write their SQL.
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            return cmd;
        }

        public static object Scalar(string sql, params object[] values)
        {
            using (var c = Open())
                return Command(c, null, sql, values).ExecuteScalar();
        }

        /// <summary>
        /// where is appended as raw text after the table name, e.g. 'LIMIT 1'; columns with no
        /// property of the same name and NULL values are skipped, leaving property defaults.
        /// </summary>
        public static List<T> Read<T>(string where = "", params object[] values) where T : new()
        {
            var list = new List<T>();
            using (var c = Open())
            using (var r = Command(c, null, "SELECT * FROM `" + typeof(T).Name + "` " + where, values).ExecuteReader())
            {
                while (r.Read())
                {
                    var o = new T();
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        var p = typeof(T).GetProperty(r.GetName(i));
                        if (p != null && !r.IsDBNull(i))
                            p.SetValue(o, Convert.ChangeType(r.GetValue(i), p.PropertyType, CultureInfo.InvariantCulture));
                    }
                    list.Add(o);
                }
            }
            return list;
        }

        /// <summary>
        /// Inserts the properties of o that are columns of its table, with parentKey set to parentId
        /// when given. The new key (the column named as the type plus ID) is set back on o.
        /// </summary>
        public static int Insert(MySqlTransaction tx, object o, string parentKey = null, int parentId = 0)
        {
            var t = o.GetType();
            // LIMIT 0 returns no rows but still yields the column names.
            if (!columns.ContainsKey(t.Name))
                using (var r = Command(tx.Connection, tx, "SELECT * FROM `" + t.Name + "` LIMIT 0").ExecuteReader())
                    columns[t.Name] = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToList();
            // The key column, named as the type plus ID, is left out so the database generates it;
            // lists and other properties that are not columns also drop out here.
            var props = t.GetProperties().Where(p => columns[t.Name].Contains(p.Name) && p.Name != t.Name + "ID").ToList();
            var names = props.Select(p => p.Name).ToList();
            var values = props.Select(p => p.GetValue(o)).ToList();
            if (parentKey != null)
            {
                names.Add(parentKey);
                values.Add(parentId);
            }
            // E.g. a Driver saved with a parent key gives INSERT INTO `Driver`
            // (`DrDriverId`,...,`TourRequestID`) VALUES (@p0,...,@pN).
            var sql = "INSERT INTO `" + t.Name + "` (`" + string.Join("`,`", names) + "`) VALUES (" + string.Join(",", names.Select((n, i) => "@p" + i)) + ")";
            var cmd = Command(tx.Connection, tx, sql, values.ToArray());
            cmd.ExecuteNonQuery();
            var id = (int)cmd.LastInsertedId;
            // For a type without such a property, such as Driver, the id is only returned.
            t.GetProperty(t.Name + "ID")?.SetValue(o, id);
            return id;
        }
    }
}
