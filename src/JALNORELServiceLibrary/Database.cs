/*
 * Stores the CMS data in one SQLite file and maps rows to and from plain objects. Every call opens
 * its own connection and closes it on return, so no transaction spans two calls. ToDb and FromDb
 * convert Guids, bools, dates and enums on the way in and out. Insert and Update write only those
 * model properties that match the table's cached columns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Data.Sqlite;

namespace JALNORELServiceLibrary
{
    /// <summary>
    /// The SQLite database of the CMS: its file comes from the "Jalnorel" connection string
    /// (or the JALNOREL_DB environment variable); Schema.sql creates and seeds it.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// The format is fixed-width, so sorting the text sorts the times for four-digit years; the
        /// DateTime's Kind is not kept.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// Column names per table, both looked up case-insensitively. Each table is filled on first
        /// use and never refreshed, so columns added later in the process are not seen by Insert or
        /// Update.
        /// </summary>
        private static readonly ConcurrentDictionary<string, HashSet<string>> TableColumns = new ConcurrentDictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        public static string FilePath
        {
            get
            {
                // A non-empty environment variable wins over the configuration. Otherwise
                // |DataDirectory| is replaced by the AppDomain's DataDirectory, or by "App_Data",
                // plus a separator, e.g. "|DataDirectory|cms.db" becomes "App_Data/cms.db" on
                // Unix.
                var path = Environment.GetEnvironmentVariable("JALNOREL_DB");
                if (string.IsNullOrEmpty(path))
                {
                    var builder = new SqliteConnectionStringBuilder(ConfigurationManager.ConnectionStrings["Jalnorel"].ConnectionString);
                    path = builder.DataSource.Replace("|DataDirectory|", (AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? "App_Data") + Path.DirectorySeparatorChar);
                }
                return path;
            }
        }

        public static void CreateIfMissing()
        {
            if (File.Exists(FilePath))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            // Schema.sql is an embedded resource passed to Execute as one command text; opening
            // that connection creates the file.
            using (var stream = typeof(Database).Assembly.GetManifestResourceStream("Schema.sql"))
            using (var reader = new StreamReader(stream))
                Execute(reader.ReadToEnd());
        }

        public static SqliteConnection Open()
        {
            // Each call gets a new connection, which the caller owns and must dispose;
            // Enlist=False keeps it out of any ambient transaction.
            var connection = new SqliteConnection("Data Source=" + FilePath + ";Version=3;Enlist=False;");
            connection.Open();
            return connection;
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, object[] args)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            // Arguments bind by position as @p0, @p1 and so on, e.g. Execute("DELETE FROM [T]
            // WHERE [Id] = @p0", 5).
            for (int i = 0; i < args.Length; i++)
                command.Parameters.AddWithValue("@p" + i, ToDb(args[i]));
            return command;
        }

        public static object ToDb(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is Guid) return ((Guid)value).ToString();
            if (value is bool) return (bool)value ? 1 : 0;
            if (value is DateTime) return ((DateTime)value).ToString(DateFormat, CultureInfo.InvariantCulture);
            if (value is Enum) return Convert.ToInt32(value);
            return value;
        }

        public static object FromDb(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value is DBNull)
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (target == typeof(Guid)) return value is Guid ? value : Guid.Parse(value.ToString());
            if (target == typeof(bool)) return Convert.ToInt64(value) != 0;
            if (target == typeof(DateTime)) return value is DateTime ? value : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
            if (target.IsEnum) return Enum.ToObject(target, Convert.ToInt32(value));
            if (target == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            // Handles the remaining types, e.g. SQLite's long for an int property; a value outside
            // the target's range throws OverflowException.
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        public static int Execute(string sql, params object[] args)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, args))
                return command.ExecuteNonQuery();
        }

        public static object Scalar(string sql, params object[] args)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, args))
                return command.ExecuteScalar();
        }

        public static DataTable Table(string sql, params object[] args)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, args))
            using (var reader = command.ExecuteReader())
            {
                var table = new DataTable();
                // Load takes constraints from the reader's schema; with EnforceConstraints off,
                // rows that break them do not throw ConstraintException.
                new DataSet { EnforceConstraints = false }.Tables.Add(table);
                table.Load(reader);
                return table;
            }
        }

        public static List<T> Query<T>(string sql, params object[] args) where T : new()
        {
            var result = new List<T>();
            using (var connection = Open())
            using (var command = Command(connection, sql, args))
            using (var reader = command.ExecuteReader())
            {
                // Each result column is matched to a public instance property by name, ignoring
                // case. Columns with no matching writable property are skipped, and properties
                // with no column keep their constructor values.
                var properties = Enumerable.Range(0, reader.FieldCount)
                    .Select(i => typeof(T).GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase))
                    .ToArray();
                while (reader.Read())
                {
                    var item = new T();
                    for (int i = 0; i < properties.Length; i++)
                        if (properties[i] != null && properties[i].CanWrite)
                            properties[i].SetValue(item, FromDb(reader.GetValue(i), properties[i].PropertyType));
                    result.Add(item);
                }
            }
            return result;
        }

        public static T Single<T>(string sql, params object[] args) where T : new()
        {
            return Query<T>(sql, args).FirstOrDefault();
        }

        private static HashSet<string> ColumnsOf(string table)
        {
            return TableColumns.GetOrAdd(table, t => new HashSet<string>(
                Table("PRAGMA table_info([" + t + "])").Rows.Cast<DataRow>().Select(r => r["name"].ToString()), StringComparer.OrdinalIgnoreCase));
        }

        private static List<PropertyInfo> Stored(string table, object model, string key)
        {
            var columns = ColumnsOf(table);
            // The key property is left out: Insert lets SQLite assign it, and Update uses it in
            // the WHERE clause.
            return model.GetType().GetProperties().Where(p => p.CanRead && p.Name != key && columns.Contains(p.Name)).ToList();
        }

        /// <summary>Inserts the model's properties that are columns of the table; answers the new row id.</summary>
        public static int Insert(string table, object model, string key = "Id")
        {
            var properties = Stored(table, model, key);
            // For example, properties Title and IsActive give INSERT INTO [T] ([Title],
            // [IsActive]) VALUES (@p0, @p1). The trailing SELECT runs on the same connection, so
            // last_insert_rowid is this insert's id.
            var sql = "INSERT INTO [" + table + "] (" + string.Join(", ", properties.Select(p => "[" + p.Name + "]")) + ") VALUES ("
                      + string.Join(", ", properties.Select((p, i) => "@p" + i)) + "); SELECT last_insert_rowid();";
            return Convert.ToInt32(Scalar(sql, properties.Select(p => p.GetValue(model)).ToArray()));
        }

        /// <summary>Updates the row whose key is the model's key with the model's properties that are columns of the table.</summary>
        public static int Update(string table, object model, string key = "Id")
        {
            var properties = Stored(table, model, key);
            var values = properties.Select(p => p.GetValue(model)).ToList();
            // The key value goes last, so its parameter is @p followed by the property count, e.g.
            // @p2 after two columns.
            values.Add(model.GetType().GetProperty(key).GetValue(model));
            var sql = "UPDATE [" + table + "] SET " + string.Join(", ", properties.Select((p, i) => "[" + p.Name + "] = @p" + i))
                      + " WHERE [" + key + "] = @p" + properties.Count;
            return Execute(sql, values.ToArray());
        }
    }
}
