/*
 * Covers list items end to end: a list with extra date and decimal columns, items posted in the
 * Turkish site language, workflow approval, validation alerts, filtered and paged reading, version
 * history, and the query builder. Items are posted as form fields named Field plus a column id, so
 * each test first looks up its column ids in ListColumn. New is shared with another test class.
 * The query builder test is the only one here that uses no HTTP endpoint.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using JALNORELServiceLibrary;
using Mcms.Sdk;
using Xunit;

namespace Jalnorel.Tests
{
    [Collection("Site")]
    public class ListItemTests
    {
        /// <summary>
        /// Sent as both the siteLanguageId query value and the SiteLanguageId form field in the
        /// item posts and edit URLs here.
        /// </summary>
        public const string Turkish = "c3e8a1d4-7b2f-4a90-b5e6-1f0d9c8b7a61";
        private readonly SiteFixture site;

        public ListItemTests(SiteFixture site)
        {
            this.site = site;
        }


        /// <summary>A list with a date column (its id is the second value), its Title column's id and a decimal column's id.</summary>
        private Tuple<int, int, int, int> ListWithDate(HttpClient client, string tableName)
        {
            var listId = ListTests.CreateList(site, client, tableName, tableName);
            // The list's columns are read first, as in every column change in these tests. The two
            // column posts that follow are then applied by the ListColumnInfo post.
            client.GetAsync(site.Url("/talnovio/List/ListColumn_Read?ListId=" + listId)).Wait();
            site.Post(client, "/talnovio/List/ListColumnInfoDetailPost", "Id", "0", "ListId", listId.ToString(), "Title", "Tarih", "FieldName", "Day", "Type", "9", "IsGrid", "true");
            site.Post(client, "/talnovio/List/ListColumnInfoDetailPost", "Id", "0", "ListId", listId.ToString(), "Title", "Fiyat", "FieldName", "Price", "Type", "19", "IsGrid", "true", "DecimalDigitCount", "2");
            site.Post(client, "/talnovio/List/ListColumnInfo?listId=" + listId);
            // Looks up column ids by field name after saving; the Title column came with the list
            // itself.
            Func<string, int> column = name => Convert.ToInt32(Database.Scalar("SELECT Id FROM ListColumn WHERE ListId = @p0 AND FieldName = @p1", listId, name));
            // Tests rely on these positions: Item2 Day, Item3 Title, Item4 Price.
            return Tuple.Create(listId, column("Day"), column("Title"), column("Price"));
        }

        /// <summary>Posts a new item in Turkish through ListItem/New with the button.</summary>
        internal static HttpResponseMessage New(SiteFixture site, HttpClient client, int listId, string button, params string[] fields)
        {
            // The fixed fields go first: the language, an empty ContentId for a new item, and
            // btnAction naming the button pressed. The caller's name/value pairs follow them.
            return site.Post(client, "/talnovio/ListItem/New/" + listId + "?siteLanguageId=" + Turkish,
                new[] { "SiteLanguageId", Turkish, "ContentId", "", "btnAction", button }.Concat(fields).ToArray());
        }

        internal static Guid ContentIdOf(HttpResponseMessage redirect)
        {
            // Takes the contentId query value from the redirect Location. If there is no match,
            // the group is empty and Guid.Parse throws FormatException.
            return Guid.Parse(Regex.Match(redirect.Headers.Location.OriginalString, "contentId=([0-9a-f-]+)").Groups[1].Value);
        }

        [Fact]
        public void An_item_saved_goes_through_both_workflow_steps_and_then_is_live()
        {
            var admin = site.SignIn();
            var list = ListWithDate(admin, "Article");
            var editorRole = Guid.NewGuid();
            // Builds an editor role holding one user and makes it both allowed to change the list
            // and the owner of workflow step 1; the admin is not in this role.
            Database.Execute("INSERT INTO Role (Id, Title, Slug) VALUES (@p0, 'Editör', 'editor')", editorRole);
            var editor = Guid.NewGuid();
            Database.Execute("INSERT INTO [User] (ContentId, Title, UserName, Password) VALUES (@p0, 'Editör', 'editor', @p1)", editor, System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile("Editor.1", "md5"));
            Database.Execute("INSERT INTO UserRole (UserId, RoleId) VALUES (@p0, @p1)", editor, editorRole);
            site.Post(admin, "/talnovio/List/EditingInlineCreate?baseListId=" + list.Item1, "RoleId", editorRole.ToString(), "AllowChange", "true");
            site.Post(admin, "/talnovio/List/ListWorkflowEditing?baseListId=" + list.Item1, "Id", "0", "RoleId", editorRole.ToString(), "Title", "Editör onayı", "Order", "1");

            var contentId = ContentIdOf(New(site, admin, list.Item1, "Kaydet", "Field" + list.Item3, "İlk yazı", "Field" + list.Item2, "2026-12-01"));
            var edit = "/talnovio/ListItem/Edit/" + list.Item1 + "?contentId=" + contentId + "&siteLanguageId=" + Turkish;
            var fields = new[] { "Field" + list.Item3, "İlk yazı", "Field" + list.Item2, "2026-12-01", "btnAction", "Onayla" };
            Func<string> live = () => SiteFixture.Text(site.Post(admin, "/talnovio/ListItem/Read?id=" + list.Item1 + "&isLive=1", "page", "1", "pageSize", "10"));

            // The admin's first approval is accepted, but the item is still not live.
            site.Post(admin, edit, fields);
            Assert.DoesNotContain("İlk yazı", live());
            // History count taken now so that the refused approval can be shown to add no version.
            var versions = Database.Scalar("SELECT COUNT(*) FROM ArticleHistory");
            // The admin lacks the editor role that owns the next step, so this approval is
            // refused.
            Assert.Contains("Bu iş akışı adımını onaylama yetkiniz yok.", SiteFixture.Text(site.Post(admin, edit, fields)));
            Assert.Equal(versions, Database.Scalar("SELECT COUNT(*) FROM ArticleHistory"));
            // The editor's approval completes the workflow, after which the item is live and
            // exactly one row holds it.
            Assert.Contains("İşlem başarılı", SiteFixture.Text(site.Post(site.SignIn("editor", "Editor.1"), edit, fields)));
            Assert.Contains("İlk yazı", live());
            Assert.Equal(1L, Database.Scalar("SELECT COUNT(*) FROM Article WHERE ContentId = @p0", contentId));
        }

        [Fact]
        public void Column_rules_are_checked_and_answered_as_alerts()
        {
            var client = site.SignIn();
            var list = ListWithDate(client, "Note");
            // Title left out and the date malformed: both alerts must appear on the same page, and
            // no history row may be written.
            var page = SiteFixture.Text(New(site, client, list.Item1, "Kaydet", "Field" + list.Item2, "not a date"));
            Assert.Contains("Başlık alanı zorunludur.", page);
            Assert.Contains("Tarih alanının değeri geçersiz.", page);
            Assert.Equal(0L, Database.Scalar("SELECT COUNT(*) FROM NoteHistory"));
        }

        [Fact]
        public void Read_filters_sorts_and_pages_the_live_items_and_an_earlier_version_reads_back()
        {
            var client = site.SignIn();
            var list = ListWithDate(client, "Event");
            // Each entry is title|date|price, split three times; the prices are 1500, 9.5 and 100.
            foreach (var item in new[] { "Konser|2026-01-10|1500", "Konferans|2026-03-05|9.5", "Sergi|2026-02-01|100" })
                Assert.Contains("İşlem başarılı", SiteFixture.Text(New(site, client, list.Item1, "Yayınla", "Field" + list.Item3, item.Split('|')[0], "Field" + list.Item2, item.Split('|')[1], "Field" + list.Item4, item.Split('|')[2])));
            var read = "/talnovio/ListItem/Read?id=" + list.Item1 + "&isLive=1";

            // FilterMin with eq 10 keeps 1500 and 100 but drops 9.5, so it acts as a lower bound,
            // giving Total 2. Ascending price puts Sergi (100) before Konser (1500).
            var prices = SiteFixture.Text(site.Post(client, read, "page", "1", "pageSize", "10", "sort", "Field_" + list.Item4 + "-asc", "filter", "FilterMin" + list.Item4 + "~eq~10"));
            Assert.Contains("\"Total\":2", prices);
            Assert.True(prices.IndexOf("Sergi") < prices.IndexOf("Konser"));

            // "Kon" matches Konser and Konferans. The date lower bound then drops Konser, whose
            // date is the earlier of the two, leaving only Konferans.
            var filtered = SiteFixture.Text(site.Post(client, read, "page", "1", "pageSize", "10", "sort", "Field_" + list.Item2 + "-desc",
                "filter", "Filter" + list.Item3 + "~eq~'Kon'~and~FilterMin" + list.Item2 + "~eq~datetime'2026-02-01'"));
            Assert.Contains("\"Total\":1", filtered);
            Assert.Contains("Konferans", filtered);
            // Two equality conditions on the same title joined by and cannot both hold, so Konser
            // must not appear.
            Assert.DoesNotContain("Konser", SiteFixture.Text(site.Post(client, read, "page", "1", "pageSize", "10", "filter", "Filter" + list.Item3 + "~eq~'Konser'~and~Filter" + list.Item3 + "~eq~'Sergi'")));
            // Titles ascending run Konferans, Konser, Sergi; page 2 with a page size of 1 is
            // Konser, while Total still counts all 3.
            var sorted = SiteFixture.Text(site.Post(client, read, "page", "2", "pageSize", "1", "sort", "Field_" + list.Item3 + "-asc"));
            Assert.Contains("\"Total\":3", sorted);
            Assert.Contains("Konser", sorted);
            Assert.DoesNotContain("Sergi", sorted);

            var contentId = (string)Database.Scalar("SELECT ContentId FROM Event WHERE Title = 'Sergi'");
            // The bundle id taken before the edit names the old version; afterwards it must show
            // in Versiyonlar, and viewing it gives back the old title and date.
            var oldBundle = (string)Database.Scalar("SELECT BundleGuid FROM Event WHERE Title = 'Sergi'");
            site.Post(client, "/talnovio/ListItem/Edit/" + list.Item1 + "?contentId=" + contentId + "&siteLanguageId=" + Turkish,
                "Field" + list.Item3, "Resim sergisi", "Field" + list.Item2, "2026-02-01", "btnAction", "Kaydet");
            var versions = site.Get(client, "/talnovio/ListItem/Versiyonlar/" + list.Item1 + "?contentId=" + contentId);
            Assert.Contains(oldBundle, versions);
            var earlier = site.Get(client, "/talnovio/ListItem/View/" + list.Item1 + "?contentId=" + contentId + "&siteLanguageId=" + Turkish + "&bundleGuid=" + oldBundle);
            Assert.Contains("value=\"Sergi\"", earlier);
            Assert.Contains("value=\"2026-02-01\"", earlier);

            // After a delete with siteLanguageId 1, no Event row for the item may remain.
            site.Post(client, "/talnovio/ListItem/DeleteSiteLanguage?listId=" + list.Item1, "contentId", contentId, "siteLanguageId", "1");
            Assert.Equal(0L, Database.Scalar("SELECT COUNT(*) FROM Event WHERE ContentId = @p0", contentId));
        }

        [Fact]
        public void Query_builds_parameterized_sql_with_null_as_is_null_and_pages_after_counting()
        {
            // Values passed to Where and WhereLike become numbered parameters. The null equal and
            // not-equal calls become IS NULL and IS NOT NULL with no parameter, which is why the
            // LIKE gets @p1. Paging(1, 2) comes out as LIMIT 1 OFFSET 1.
            var query = TalnovioObject.Query("Page").Where("SiteLanguageId", 1).WhereEqualTo("ParentPageId", null).WhereNotEqualTo("ListId", null)
                .WhereLike("Title", "%a%").SortDesc("Id").Paging(1, 2);
            Assert.Equal("SELECT [Page].* FROM [Page] WHERE SiteLanguageId = @p0 AND ParentPageId IS NULL AND ListId IS NOT NULL AND Title LIKE @p1 ORDER BY Id DESC LIMIT 1 OFFSET 1", query.ToSql());
            // Only a1 and a2 match, since b has no ListId. Ordered by Id descending they run a2,
            // a1, so OFFSET 1 LIMIT 1 yields a1, and TotalRow counts both matches before paging:
            // 2.
            Database.Execute("INSERT INTO Page (SiteLanguageId, Title, ListId) VALUES (1, 'a1', 5), (1, 'a2', 5), (1, 'b', NULL)");
            var result = query.ToResult();
            Assert.Equal(JALNOREL.Common.Result.ResultCode.Success, result.ResultCode);
            Assert.Equal(1, result.Results.First().Rows.Count);
            Assert.Equal("a1", result.Results.First().Rows[0]["Title"]);
            Assert.Equal(2, result.OutParameters["TotalRow"]);
            // A missing table comes back as a Failed result code, not as an exception.
            Assert.Equal(JALNOREL.Common.Result.ResultCode.Failed, TalnovioObject.Query("NoSuchTable").ToResult().ResultCode);
        }
    }
}
