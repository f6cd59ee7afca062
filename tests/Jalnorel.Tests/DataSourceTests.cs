/*
 * Drives the site's data source endpoints over HTTP as a signed-in user and checks both the
 * answers and the rows left in the database. Run posts a query with its parameter models to
 * ReadResultDataSource, HTML-decodes the body and unwraps one layer of JSON string, so every
 * assertion searches the inner JSON text. One test generates insert, update, delete and select
 * sources from a fresh list and runs them. The other saves a hand-written SQL source, reads and
 * stores its parameter, then runs it and a query on a missing table.
 */
using System;
using System.Net;
using System.Net.Http;
using JALNORELServiceLibrary;
using Xunit;

namespace Jalnorel.Tests
{
    /// <summary>
    /// The Site collection shares one SiteFixture with the other classes marked the same way, and
    /// xUnit runs tests of one collection one after another, so they don't race on the shared
    /// database.
    /// </summary>
    [Collection("Site")]
    public class DataSourceTests
    {
        private readonly SiteFixture site;

        public DataSourceTests(SiteFixture site)
        {
            this.site = site;
        }

        /// <summary>
        /// models is a JSON array of Name/DefaultValue pairs, and the query is URL-escaped before
        /// it is posted; id and type go along as 0.
        /// </summary>
        private string Run(HttpClient client, string query, string models)
        {
            var answer = WebUtility.HtmlDecode(site.Post(client, "/talnovio/DataSource/ReadResultDataSource", "dataSourceQuery", Uri.EscapeDataString(query),
                "datasourceId", "0", "dataSsourceKey", "key", "datasourceType", "0", "procedureName", "", "models", models).Content.ReadAsStringAsync().Result);
            // The decoded body is itself a JSON string literal, so deserializing to string strips
            // that outer quoting and leaves the result JSON as text.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<string>(answer);
        }

        [Fact]
        public void A_select_generated_from_a_list_returns_its_live_row_for_a_ContentId()
        {
            var client = site.SignIn();
            var listId = ListTests.CreateList(site, client, "Ürün grupları", "ProductGroup");
            var titleId = Database.Scalar("SELECT Id FROM ListColumn WHERE ListId = @p0 AND FieldName = 'Title'", listId).ToString();
            foreach (var title in new[] { "Kitap", "Defter" })
                ListItemTests.New(site, client, listId, "Yayınla", "Field" + titleId, title);
            // This row's ContentId is later bound to the ContentId parameter, so the filtered
            // select must return exactly this one row.
            var contentId = (string)Database.Scalar("SELECT ContentId FROM ProductGroup WHERE Title = 'Defter'");

            // One GenerateJsonObject call per type; the count below expects exactly five sources
            // titled after the list.
            foreach (var type in new[] { "insert", "update", "delete", "select", "selectwithotfilter" })
                client.GetAsync(site.Url("/talnovio/DataSource/GenerateJsonObject?listId=" + listId + "&type=" + type)).Wait();
            Assert.Equal(5L, Database.Scalar("SELECT COUNT(*) FROM DataSource WHERE Title LIKE '% Ürün grupları'"));
            // Two sources share the select title. The filtered one is picked out by "Filters" in
            // its query text and the other by its absence further down.
            var selectId = (long)Database.Scalar("SELECT Id FROM DataSource WHERE Title = 'Select Ürün grupları' AND Query LIKE '%Filters%'");
            Assert.Contains("WHERE ProductGroup.ContentId = @ContentId", client.GetAsync(site.Url("/talnovio/DataSource/Test?Key=" + selectId)).Result.Content.ReadAsStringAsync().Result);

            var result = Run(client, (string)Database.Scalar("SELECT Query FROM DataSource WHERE Id = @p0", selectId), "[{\"Name\":\"ContentId\",\"DefaultValue\":\"" + contentId + "\"}]");
            Assert.Contains("\"ResultType\":true", result);
            Assert.Contains("\"RowCount\":1", result);
            Assert.Contains("\"Title\":\"Defter\"", result);
            // The result also carries a code sample as a JSON string value, hence the escaped
            // quotes in the expected text.
            Assert.Contains("nameValueCollection.Add(\\\"ContentId\\\",\\\"Value\\\");", result);

            var insert = (string)Database.Scalar("SELECT Query FROM DataSource WHERE Title = 'Insert Ürün grupları'");
            // After "Kalem" is inserted through the generated insert source, the unfiltered
            // select, run with no parameters, must list it.
            Assert.Contains("\"ResultType\":true", Run(client, insert, "[{\"Name\":\"Title\",\"DefaultValue\":\"Kalem\"}]"));
            var all = (string)Database.Scalar("SELECT Query FROM DataSource WHERE Title = 'Select Ürün grupları' AND Query NOT LIKE '%Filters%'");
            Assert.Contains("\"Title\":\"Kalem\"", Run(client, all, "[]"));
        }

        [Fact]
        public void A_sql_data_source_runs_with_its_parameter_and_a_broken_one_answers_its_error()
        {
            var client = site.SignIn();
            // An empty Title is refused with a validation message in the returned page.
            Assert.Contains("Başlık alanı boş geçilemez", WebUtility.HtmlDecode(site.Post(client, "/talnovio/DataSource/DataSourceInfo", "Id", "0", "Title", "", "Query", "x").Content.ReadAsStringAsync().Result));
            const string query = "SELECT Title, Slug FROM Role WHERE Slug = $slug$";
            var saved = site.Post(client, "/talnovio/DataSource/DataSourceInfo", "Id", "0", "Key", "roles", "Title", "Rol", "DataSourceType", "0", "Query", query);
            // The new id is the fifth segment of the redirect Location: a path shaped like
            // /a/b/c/7 splits into "", a, b, c, 7, so index 4 is 7.
            var id = saved.Headers.Location.OriginalString.Split('/')[4];
            // With refresh on, the $slug$ placeholder in the query becomes a parameter named slug,
            // which EditInCellParameterRead then returns.
            site.Post(client, "/talnovio/DataSource/ParameterRead", "dataSourceQuery", Uri.EscapeDataString(query), "refresh", "True", "datasourceId", id, "datasourceType", "0");
            Assert.Contains("\"Name\":\"slug\"", site.Post(client, "/talnovio/DataSource/EditInCellParameterRead", "id", id).Content.ReadAsStringAsync().Result);
            site.Post(client, "/talnovio/DataSource/EditInCellParameterInsert?id=" + id, "models[0].Name", "slug", "models[0].DataTypeViewModel.DataType", "1", "models[0].ListViewModel.Id", "0");
            // A batch holding an empty name must answer with Errors, and the next check shows the
            // stored parameters are still only slug, so slug2 from the failing batch was not kept.
            Assert.Contains("Errors", site.Post(client, "/talnovio/DataSource/EditInCellParameterInsert?id=" + id, "models[0].Name", "slug2", "models[0].DataTypeViewModel.DataType", "1",
                "models[0].ListViewModel.Id", "0", "models[1].Name", "", "models[1].DataTypeViewModel.DataType", "1", "models[1].ListViewModel.Id", "0").Content.ReadAsStringAsync().Result);
            Assert.Equal("slug", Database.Scalar("SELECT group_concat(Name) FROM DataSourceParameter WHERE DataSourceId = @p0", int.Parse(id)));
            Assert.Contains("\"Action\":\"ERROR\"", site.Post(client, "/talnovio/DataSource/Index_Read", "page", "1").Content.ReadAsStringAsync().Result);

            var result = Run(client, query, "[{\"Name\":\"slug\",\"DefaultValue\":\"admin\"}]");
            Assert.Contains("\"Data\":[{\"Title\":\"Admin\",\"Slug\":\"admin\"}]", result);
            // The $slug$ placeholder reaches SQL as the positional parameter @p0, and "admin" is
            // bound to it separately.
            Assert.Contains("\"Sql\":\"SELECT Title, Slug FROM Role WHERE Slug = @p0\"", result);

            // A missing table comes back as ResultType false carrying SQLite's own error text, not
            // as an HTTP failure.
            var broken = Run(client, "SELECT Title FROM NoTable", "[]");
            Assert.Contains("\"ResultType\":false", broken);
            Assert.Contains("no such table: NoTable", broken);
        }
    }
}
