/*
 * A fluent builder that gathers joins, columns, conditions, sorts and limits as SQL fragments,
 * renders them in ToSql and runs them through Database. Condition values go into a list whose
 * index names each parameter (@p0, @p1, …), so the order of the Where calls fixes the numbering.
 * Table, column, join and sort texts enter the SQL exactly as given. ToResult runs the query and a
 * COUNT(*) over the same FROM and WHERE with the same values, and it reports an exception in the
 * result instead of throwing. FirstOrDefault sets the limit to 1 on the builder itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.Common.Result;
using JALNORELServiceLibrary;

namespace Mcms.Sdk
{
    public static class TalnovioObject
    {
        public static Query Query(string tableName)
        {
            return new Query(tableName);
        }
    }

    /// <summary>
    /// Builds a SELECT over one table of the CMS database, with its values passed as parameters, and runs it.
    /// </summary>
    public class Query
    {
        private readonly string table;
        private readonly List<string> joins = new List<string>();
        private readonly List<string> columns = new List<string>();
        private readonly List<string> conditions = new List<string>();
        private readonly List<string> sorts = new List<string>();
        private readonly List<object> values = new List<object>();
        private int? limit;
        private int pageSize;
        private int page;
        /// <summary>
        /// True by default, which reads every stored row; false adds the latest-version filter in
        /// From.
        /// </summary>
        private bool history = true;

        public Query(string tableName)
        {
            table = tableName;
        }

        public Query Join(string joinTable, JoinType type, string onCondition, string alias = null)
        {
            // For example, Join("Users", JoinType.Inner, "Users.Id = Content.UserId", "u") adds
            // "INNER JOIN [Users] [u] ON Users.Id = Content.UserId". Any type other than Inner
            // gives a left outer join.
            joins.Add((type == JoinType.Inner ? "INNER JOIN [" : "LEFT OUTER JOIN [") + joinTable + "]" + (alias == null ? "" : " [" + alias + "]") + " ON " + onCondition);
            return this;
        }

        public Query Column(string expression)
        {
            columns.Add(expression);
            return this;
        }

        public Query Column(string expression, string alias)
        {
            columns.Add(expression + " AS [" + alias + "]");
            return this;
        }

        private Query Condition(string column, string comparison, object value)
        {
            values.Add(value);
            // The parameter index is read after the add, so the first value is @p0. For example,
            // Where("Status", 1).WhereLike("Title", "%a%") gives "Status = @p0" and "Title LIKE
            // @p1", with values [1, "%a%"].
            conditions.Add(column + " " + comparison + " @p" + (values.Count - 1));
            return this;
        }

        /// <summary>
        /// Where always binds the value, even a null; WhereEqualTo turns a null into IS NULL
        /// instead.
        /// </summary>
        public Query Where(string column, object value)
        {
            return Condition(column, "=", value);
        }

        public Query WhereEqualTo(string column, object value)
        {
            if (value == null)
            {
                // IS NULL and IS NOT NULL add no value, so the numbering of later parameters does
                // not move.
                conditions.Add(column + " IS NULL");
                return this;
            }
            return Condition(column, "=", value);
        }

        public Query WhereNotEqualTo(string column, object value)
        {
            if (value == null)
            {
                conditions.Add(column + " IS NOT NULL");
                return this;
            }
            return Condition(column, "<>", value);
        }

        public Query WhereGreaterOrEqual(string column, object value)
        {
            return Condition(column, ">=", value);
        }

        public Query WhereLowerOrEqualTo(string column, object value)
        {
            return Condition(column, "<=", value);
        }

        public Query WhereLike(string column, string pattern)
        {
            // The pattern is bound as given; the caller adds any % wildcards.
            return Condition(column, "LIKE", pattern);
        }

        public Query SortAsc(string column)
        {
            sorts.Add(column + " ASC");
            return this;
        }

        public Query SortDesc(string column)
        {
            sorts.Add(column + " DESC");
            return this;
        }

        public Query Limit(int count)
        {
            limit = count;
            return this;
        }

        public Query Paging(int size, int number)
        {
            pageSize = size;
            // Paging takes precedence over Limit in ToSql. Pages count from 1, and any number
            // below 1 means the first page.
            page = number;
            return this;
        }

        /// <summary>With false, only the latest version of each item in each site language is read.</summary>
        public Query History(bool include)
        {
            history = include;
            return this;
        }

        private string From()
        {
            // Filters are added to a copy so that the conditions list is left unchanged. ToResult
            // calls From twice, and adding to the list itself would put the history filter in
            // twice.
            var where = new List<string>(conditions);
            if (!history)
                where.Add("[" + table + "].Id IN (SELECT MAX(Id) FROM [" + table + "] GROUP BY ContentId, SiteLanguageId)");
            return " FROM [" + table + "]" + string.Concat(joins.Select(j => " " + j)) + (where.Count == 0 ? "" : " WHERE " + string.Join(" AND ", where));
        }

        public string ToSql()
        {
            // With no columns chosen, only "[table].*" is selected, so columns from joined tables
            // appear only when Column names them.
            var sql = "SELECT " + (columns.Count == 0 ? "[" + table + "].*" : string.Join(", ", columns)) + From()
                      + (sorts.Count == 0 ? "" : " ORDER BY " + string.Join(", ", sorts));
            if (pageSize > 0)
                return sql + " LIMIT " + pageSize + " OFFSET " + (pageSize * Math.Max(page - 1, 0));
            return limit.HasValue ? sql + " LIMIT " + limit.Value : sql;
        }

        public MDataSourceResult ToResult()
        {
            var result = new MDataSourceResult { Sql = ToSql() };
            try
            {
                result.Results = new List<DataTable> { Database.Table(result.Sql, values.ToArray()) };
                // The count uses From alone, with no ORDER BY or LIMIT, so TotalRow is the full
                // number of matches for paging. The same placeholders appear in the same order, so
                // the same values array lines up.
                result.OutParameters["TotalRow"] = Convert.ToInt32(Database.Scalar("SELECT COUNT(*)" + From(), values.ToArray()));
                result.ResultCode = ResultCode.Success;
            }
            catch (Exception ex)
            {
                // On failure the SQL stays set, Results is empty and TotalRow is missing from
                // OutParameters.
                result.ResultCode = ResultCode.Failed;
                result.ResultMessage = ex.Message;
                result.Results = new List<DataTable>();
            }
            return result;
        }

        public T FirstOrDefault<T>() where T : new()
        {
            // This changes the builder for good, and when Paging was set, ToSql ignores this
            // limit.
            limit = 1;
            return Database.Single<T>(ToSql(), values.ToArray());
        }
    }

    public class MDataSourceResult
    {
        public MDataSourceResult()
        {
            OutParameters = new Dictionary<string, object>();
        }

        public ResultCode ResultCode { get; set; }
        public IEnumerable<DataTable> Results { get; set; }
        public IDictionary<string, object> OutParameters { get; set; }
        public string ResultMessage { get; set; }
        public string Sql { get; set; }
    }
}

namespace Mcms.Sdk.Log
{
    /// <summary>Writes an event into the database's Log table.</summary>
    public static class Logger
    {
        public static void Add(string targetResource, string eventCode, string eventDetails, bool allowWindowsEventLog, string type)
        {
            // CreateDate is the server's local time.
            Database.Execute("INSERT INTO Log (TargetResource, EventCode, EventDetails, Type, CreateDate) VALUES (@p0, @p1, @p2, @p3, @p4)",
                targetResource, eventCode, eventDetails, type, DateTime.Now);
        }
    }
}
