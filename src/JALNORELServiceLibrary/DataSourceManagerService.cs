using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using JALNOREL.Common.Json;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.Common.Result;
using JALNOREL.Common.Runtime.Dependency;
using Mcms.Sdk;
using Newtonsoft.Json;

namespace JALNORELServiceLibrary
{
    /// <summary>
    /// Data sources: saved queries, JSON (Select, Insert, Update, Delete over the lists) or SQL as written, with $name$ parameters.
    /// </summary>
    [Dependency(typeof(IDataSourceManagerService), ComponentLifeStyle.Singleton)]
    public class DataSourceManagerService : IDataSourceManagerService
    {
        /// <summary>
        /// Group 1 is the parameter name, so "Id = $id$" yields "id".
        /// </summary>
        private static readonly Regex Parameter = new Regex(@"\$(\w+)\$");
        /// <summary>
        /// An identifier with at most one dotted qualifier: "Title" and "News.Title" pass, while
        /// "a.b.c", "1x" and "[x]" fail.
        /// </summary>
        private static readonly Regex Name = new Regex(@"^[A-Za-z_]\w*(\.[A-Za-z_]\w*)?$");
        private static readonly Regex ReadsRows = new Regex(@"^(\s|--[^\n]*|/\*.*?\*/)*(SELECT|WITH)\b", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Compared after uppercasing, so "like" passes but is written into the SQL as given.
        /// </summary>
        private static readonly string[] Criteria = { "=", "<>", "!=", "<", ">", "<=", ">=", "LIKE" };

        private static string Checked(string name)
        {
            if (name == null || !Name.IsMatch(name))
                throw new ArgumentException("Geçersiz ad: " + name);
            return name;
        }

        /// <summary>
        /// "News.Title" gives "Title"; INSERT and UPDATE name the target table's columns without a
        /// qualifier.
        /// </summary>
        private static string Bare(string column)
        {
            return Checked(column).Split('.').Last();
        }

        /// <summary>The data source's SQL; each $name$ becomes what the placeholder function answers for it.</summary>
        private static string BuildSql(DataSourceViewModel dataSource, Func<string, string> placeholder)
        {
            // A null query counts as empty text and so yields an empty SQL string.
            var query = dataSource.Query ?? string.Empty;
            // Only leading whitespace is skipped before the brace test.
            if (!query.TrimStart().StartsWith("{"))
                return Parameter.Replace(query, m => placeholder(m.Groups[1].Value));
            var json = JsonConvert.DeserializeObject<JSonObject>(query, new JsonSerializerSettings { Converters = { new StringConverter() } });
            var lists = json.Lists ?? new List<JsonList>();
            if (!lists.Any())
                throw new ArgumentException("Sorgu bir liste içermelidir.");
            Func<string, string> value = v => v != null && Parameter.IsMatch(v) && Parameter.Match(v).Value == v ? placeholder(Parameter.Match(v).Groups[1].Value) : placeholder("\u0001" + v);
            // Each filter is "column criteria value" with the criteria defaulting to "=", joined
            // by AND; Column "Title", Criteria "like", Value "$q$" gives "Title like @q" in
            // GenerateSql.
            var where = (json.Filters ?? new List<JsonFilter>()).Select(f =>
            {
                if (!Criteria.Contains((f.Criteria ?? "=").ToUpperInvariant()))
                    throw new ArgumentException("Geçersiz kriter: " + f.Criteria);
                return Checked(f.Column) + " " + (f.Criteria ?? "=") + " " + value(f.Value);
            }).ToList();
            var whereSql = where.Count == 0 ? "" : " WHERE " + string.Join(" AND ", where);
            // The first list is the table acted on; later lists take part only in SELECT joins.
            var table = "[" + Checked(lists[0].Name) + "]";
            var columns = json.Columns ?? new List<JsonColumn>();
            switch ((json.Action ?? string.Empty).ToLowerInvariant())
            {
                case "select":
                    // With no columns it selects *; each further list adds a JOIN, or a LEFT JOIN
                    // when its JoinType is "Left", so lists News and Category give "SELECT * FROM
                    // [News] JOIN [Category]".
                    return "SELECT " + (columns.Any() ? string.Join(", ", columns.Select(c => Checked(c.Name) + (string.IsNullOrEmpty(c.As) ? "" : " AS [" + Checked(c.As) + "]"))) : "*")
                           + " FROM " + table + string.Concat(lists.Skip(1).Select(l => (l.JoinType == "Left" ? " LEFT JOIN [" : " JOIN [") + Checked(l.Name) + "]")) + whereSql;
                case "insert":
                    // Filters are not used here; every column value goes through the same value
                    // rule as filter values.
                    return "INSERT INTO " + table + " (" + string.Join(", ", columns.Select(c => "[" + Bare(c.Name) + "]")) + ") VALUES (" + string.Join(", ", columns.Select(c => value(c.Value))) + ")";
                case "update":
                    return "UPDATE " + table + " SET " + string.Join(", ", columns.Select(c => "[" + Bare(c.Name) + "] = " + value(c.Value))) + whereSql;
                case "delete":
                    // With no filters there is no WHERE clause, so every row of the table is
                    // deleted.
                    return "DELETE FROM " + table + whereSql;
                default:
                    // A missing or unknown action throws, just as an unknown criteria or a bad
                    // name does.
                    throw new ArgumentException("Geçersiz işlem: " + json.Action);
            }
        }

        public string GenerateSql(int key)
        {
            var dataSource = GetDataSourceById(key);
            // A missing record gives null, while Id 0 gives a blank record and so an empty string;
            // a literal O'Brien becomes 'O''Brien' and $id$ becomes @id.
            return dataSource == null ? null : BuildSql(dataSource, name => name[0] == '\u0001' ? "'" + name.Substring(1).Replace("'", "''") + "'" : "@" + name);
        }

        /// <summary>Runs the data source with the given parameter values: its rows (or the count of rows it changed), the SQL and the message.</summary>
        public MDataSourceResult GetDataSourceResult(DataSourceViewModel dataSource, NameValueCollection parameters)
        {
            // Starts as a failure with no tables, so an exception at any step leaves that state
            // with the exception's message.
            var result = new MDataSourceResult { ResultCode = ResultCode.Failed, Results = new List<DataTable>() };
            try
            {
                // Only type 0 is run; any other type reports the NotSupportedException's message.
                if (dataSource.DataSourceType != 0)
                    throw new NotSupportedException("SQLite veritabanında saklı yordam yoktur: " + dataSource.StoredProcedureName);
                var values = new List<object>();
                // Every occurrence takes the next index, so "a = $id$ OR b = $id$" becomes "a =
                // @p0 OR b = @p1" with parameters["id"] bound twice; a name missing from the
                // parameters binds null.
                result.Sql = BuildSql(dataSource, name =>
                {
                    values.Add(name[0] == '\u0001' ? name.Substring(1) : parameters[name]);
                    return "@p" + (values.Count - 1);
                });
                DataTable table;
                // Row-reading statements answer their rows; any other statement answers one row
                // holding the count that Database.Execute returns.
                if (ReadsRows.IsMatch(result.Sql))
                    table = Database.Table(result.Sql, values.ToArray());
                else
                {
                    table = new DataTable();
                    table.Columns.Add("AffectedRows", typeof(int));
                    table.Rows.Add(Database.Execute(result.Sql, values.ToArray()));
                }
                result.Results = new List<DataTable> { table };
                result.ResultCode = ResultCode.Success;
                result.ResultMessage = "İşlem başarılı";
            }
            catch (Exception ex)
            {
                result.ResultMessage = ex.Message;
            }
            return result;
        }

        public IEnumerable<DataSourceViewModel> GetListByCriteria(Func<DataSourceViewModel, bool> predicate)
        {
            // Loads every record newest first, then filters in memory and materializes the list.
            return Database.Query<DataSourceViewModel>("SELECT * FROM DataSource ORDER BY Id DESC").Where(predicate).ToList();
        }

        public DataSourceViewModel GetDataSourceById(int id)
        {
            // Id 0 answers a blank model instead of querying.
            return id == 0 ? new DataSourceViewModel() : Database.Single<DataSourceViewModel>("SELECT * FROM DataSource WHERE Id = @p0", id);
        }

        public DataSourceViewModel InsertDataSource(DataSourceViewModel dataSource)
        {
            // The stored row is reloaded by the id that Database.Insert answers.
            return GetDataSourceById(Database.Insert("DataSource", dataSource));
        }

        public DataSourceViewModel UpdateDataSource(DataSourceViewModel dataSource)
        {
            // Every listed column is overwritten from the model, then the record is reloaded.
            Database.Execute("UPDATE DataSource SET [Key] = @p0, Title = @p1, Query = @p2, DataSourceType = @p3, CacheDuraction = @p4, StoredProcedureName = @p5 WHERE Id = @p6",
                dataSource.Key, dataSource.Title, dataSource.Query, dataSource.DataSourceType, dataSource.CacheDuraction, dataSource.StoredProcedureName, dataSource.Id);
            return GetDataSourceById(dataSource.Id);
        }

        public int DeleteDataSource(int id)
        {
            return Database.Execute("DELETE FROM DataSource WHERE Id = @p0", id);
        }

        public List<DataSourceParameterViewModel> GetDataSourceParameterByDataSourceId(int dataSourceId)
        {
            // One extra query per parameter that has a lookup list; without one the list model
            // gets Id 0 and an empty title.
            var parameters = Database.Query<DataSourceParameterViewModel>("SELECT * FROM DataSourceParameter WHERE DataSourceId = @p0 ORDER BY Id", dataSourceId);
            foreach (var parameter in parameters)
                parameter.ListViewModel = new DataSourceParameterListViewModel
                {
                    Id = parameter.LookupListId ?? 0,
                    Title = parameter.LookupListId.HasValue ? Convert.ToString(Database.Scalar("SELECT Title FROM List WHERE Id = @p0", parameter.LookupListId)) : ""
                };
            return parameters;
        }

        public DataSourceParameterViewModel InsertDataSourceParameter(DataSourceParameterViewModel parameter)
        {
            parameter.Id = Database.Insert("DataSourceParameter", parameter);
            return parameter;
        }

        public DataSourceParameterViewModel UpdateDataSourceParameter(DataSourceParameterViewModel parameter)
        {
            Database.Update("DataSourceParameter", parameter);
            return parameter;
        }

        /// <summary>Removes the data source's parameters; answers 1 when done.</summary>
        public int DeleteDataSourceParameter(int dataSourceId)
        {
            Database.Execute("DELETE FROM DataSourceParameter WHERE DataSourceId = @p0", dataSourceId);
            return 1;
        }

        public IEnumerable<DataTypeViewModel> GetDataTypes()
        {
            return Database.Query<DataTypeViewModel>("SELECT DataType, DataTypeName FROM DataType ORDER BY DataType");
        }

        /// <summary>SQLite holds no stored procedures.</summary>
        public IEnumerable<string> GetProcedures()
        {
            return new List<string>();
        }

        /// <summary>SQLite holds no stored procedures, so none has parameters.</summary>
        public List<DataSourceParameterViewModel> GetProcedureParameters(string procedureName)
        {
            return new List<DataSourceParameterViewModel>();
        }
    }
}
