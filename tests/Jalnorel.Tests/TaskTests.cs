/*
 * These tests check that saving list items opens workflow tasks, and how those tasks show in the
 * dashboard counts and the task grid. Summary reads the user, role and total task counts from the
 * dashboard HTML. Read posts a grid request of up to 50 rows to Task/Index_Read with any extra
 * fields added. Items are created through the ListTests and ListItemTests helpers, and the test
 * follows one task through take-over and approval.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using JALNORELServiceLibrary;
using Xunit;

namespace Jalnorel.Tests
{
    [Collection("Site")]
    public class TaskTests
    {
        private const string AdminRole = "6a1f3c2e-0d4b-4e7a-9c11-2f6b8d0e5a01";
        private readonly SiteFixture site;

        public TaskTests(SiteFixture site)
        {
            this.site = site;
        }

        private int[] Summary(HttpClient client)
        {
            var page = client.GetAsync(site.Url("/talnovio/")).Result.Content.ReadAsStringAsync().Result;
            // Each count is the run of digits after id="<k>-task-count">, returned in the order
            // user, role, total.
            return new[] { "user", "role", "total" }.Select(k => int.Parse(Regex.Match(page, "id=\"" + k + "-task-count\">(\\d+)").Groups[1].Value)).ToArray();
        }

        private string Read(HttpClient client, params string[] fields)
        {
            return WebUtility.HtmlDecode(site.Post(client, "/talnovio/Task/Index_Read", new[] { "page", "1", "pageSize", "50" }.Concat(fields).ToArray()).Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Saved_items_open_tasks_for_the_steps_role_which_filters_and_the_summary_count()
        {
            var client = site.SignIn();
            var before = Summary(client);
            var listId = ListTests.CreateList(site, client, "Duyurular", "Notice");
            var titleId = Database.Scalar("SELECT Id FROM ListColumn WHERE ListId = @p0 AND FieldName = 'Title'", listId).ToString();
            // Each title is saved as a new item with the "Kaydet" button, and the content id of
            // each new item is kept.
            var contentIds = new[] { "Tatil duyurusu", "Toplantı duyurusu" }
                .Select(title => ListItemTests.ContentIdOf(ListItemTests.New(site, client, listId, "Kaydet", "Field" + titleId, title))).ToArray();

            var after = Summary(client);
            // Two new items add 2 to the role and total counts and leave the user count unchanged.
            // For example, [1, 4, 5] becomes [1, 6, 7].
            Assert.Equal(new[] { before[0], before[1] + 2, before[2] + 2 }, after);
            var forRole = Read(client, "displayAll", "false", "selectedRoleId", AdminRole);
            Assert.Contains("Tatil duyurusu", forRole);
            Assert.Contains("Toplantı duyurusu", forRole);

            client.GetAsync(site.Url("/talnovio/ListItem/TakeOver/" + listId + "?contentId=" + contentIds[0])).Wait();
            Assert.Equal(after, Summary(client));
            site.Post(client, "/talnovio/ListItem/TakeOver/" + listId + "?contentId=" + contentIds[0]);
            Assert.Equal(after[0] + 1, Summary(client)[0]);
            Assert.Contains("Tatil duyurusu", Read(client, "displayAll", "false"));

            // Editing the first item with the "Onayla" button ends its task. The terminated filter
            // with no user or role then finds only that item. The second item stays open for the
            // role, with TaskType 2.
            site.Post(client, "/talnovio/ListItem/Edit/" + listId + "?contentId=" + contentIds[0] + "&siteLanguageId=" + ListItemTests.Turkish,
                "Field" + titleId, "Tatil duyurusu", "btnAction", "Onayla");
            var ended = Read(client, "displayAll", "false", "filter", "UserId~eq~'0'~and~RoleId~eq~'0'~and~IsTerminated~eq~'1'");
            Assert.Contains("Tatil duyurusu", ended);
            Assert.DoesNotContain("Toplantı duyurusu", ended);
            var open = Read(client, "displayAll", "false", "filter", "UserId~eq~'0'~and~RoleId~eq~'" + AdminRole + "'~and~IsTerminated~eq~'0'~and~TaskType~eq~'2'");
            Assert.Contains("Toplantı duyurusu", open);
            Assert.DoesNotContain("Tatil duyurusu", open);
        }
    }
}
