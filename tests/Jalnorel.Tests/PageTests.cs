/*
 * These tests drive page administration over HTTP as the signed-in administrator, then check the
 * public URLs that result. Pages are created through the save form, and each page's id is read
 * back from the redirect. Results are checked in the admin tree list, at the pages' public paths
 * and, for page plugins, straight in the database through Database.Scalar. Every class in the
 * "Site" collection shares one running site and its database file.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using JALNORELServiceLibrary;
using Xunit;

namespace Jalnorel.Tests
{
    [Collection("Site")]
    public class PageTests
    {
        private readonly SiteFixture site;

        public PageTests(SiteFixture site)
        {
            this.site = site;
        }


        /// <summary>
        /// The request uses a new client with no cookies, so the status is the one an anonymous
        /// visitor gets at that public path.
        /// </summary>
        private HttpStatusCode Status(string path)
        {
            Thread.Sleep(20);
            return site.Client().GetAsync(site.Url(path)).Result.StatusCode;
        }

        /// <summary>
        /// Posts a new page (Id 0) in language 1 with the Default layout, expects a 302, and takes
        /// the id from the relative Location header. The query is cut off, the path is split on
        /// '/', and index 4 is parsed. For "/a/b/c/17?x=1" the parts are "", a, b, c, 17, so the
        /// result is 17. An empty parentId is how the tests make a top-level page.
        /// </summary>
        private int Save(HttpClient client, string title, string slug, string parentId)
        {
            var response = site.Post(client, "/talnovio/Page/SavePage", "Id", "0", "Title", title, "Slug", slug, "ParentPageId", parentId, "SiteLanguageId", "1", "Layout", "Default");
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            return int.Parse(response.Headers.Location.OriginalString.Split('?')[0].Split('/')[4]);
        }

        [Fact]
        public void A_child_page_is_in_the_tree_under_its_parent_answers_at_its_path_moves_and_is_deleted()
        {
            var client = site.SignIn();
            var parent = Save(client, "Kurumsal", "kurumsal", "");
            var child = Save(client, "İletişim", "iletisim", parent.ToString());

            // The parent's tree list shows the child's full path, which is both slugs under the
            // "tr" prefix of language 1.
            Assert.Contains("/tr/kurumsal/iletisim", site.Get(client, "/talnovio/Page/GetTreeList?siteLanguageId=1&nullableId=" + parent));
            Assert.Equal(HttpStatusCode.OK, Status("/tr/kurumsal/iletisim"));
            Assert.Contains("<h1>İletişim</h1>", site.Get(site.Client(), "/tr/kurumsal/iletisim"));
            // A parent that still has a child is not deleted. The answer carries the site's
            // delete-error text instead.
            Assert.Contains("Page silerken bir hata oluştu.", site.Post(client, "/talnovio/Page/Delete/" + parent).Content.ReadAsStringAsync().Result);

            // SaveNode with reportsTo 0 moves the child to the top level. Its public path then
            // loses the parent slug, so the nested path answers 404.
            site.Post(client, "/talnovio/Page/SaveNode?id=" + child, "reportsTo", "0", "order", "2");
            Assert.DoesNotContain("iletisim", site.Get(client, "/talnovio/Page/GetTreeList?siteLanguageId=1&nullableId=" + parent));
            Assert.Equal(HttpStatusCode.OK, Status("/tr/iletisim"));
            Assert.Equal(HttpStatusCode.NotFound, Status("/tr/kurumsal/iletisim"));

            // A successful delete answers JSON with Status true. After that the page is gone from
            // the top-level tree (nullableId=0) and from its public path.
            Assert.Contains("\"Status\":true", site.Post(client, "/talnovio/Page/Delete/" + child).Content.ReadAsStringAsync().Result);
            Assert.DoesNotContain("iletisim", site.Get(client, "/talnovio/Page/GetTreeList?siteLanguageId=1&nullableId=0"));
            Assert.Equal(HttpStatusCode.NotFound, Status("/tr/iletisim"));
        }

        [Fact]
        public void A_page_plugin_keeps_its_settings_and_property_values()
        {
            var client = site.SignIn();
            var page = Save(client, "Haber sayfası", "haber", "");
            // The plugin row is inserted with SQL. SQLite's last_insert_rowid() returns its id,
            // which arrives as a long.
            var pluginId = (long)Database.Scalar("INSERT INTO PagePlugin (PageId, PluginName) VALUES (@p0, 'NewsPlugin'); SELECT last_insert_rowid();", page);
            var url = "/talnovio/Page/PageObject/" + pluginId;
            var request = new HttpRequestMessage(HttpMethod.Post, site.Url(url))
            {
                Content = new FormUrlEncodedContent(new[]
                {
                    new System.Collections.Generic.KeyValuePair<string, string>("Id", pluginId.ToString()),
                    new System.Collections.Generic.KeyValuePair<string, string>("Order", "3"),
                    new System.Collections.Generic.KeyValuePair<string, string>("OutputCacheDuration", "60"),
                    new System.Collections.Generic.KeyValuePair<string, string>("PluginProperties[0].Key", "ShowDate"),
                    new System.Collections.Generic.KeyValuePair<string, string>("PluginProperties[0].Type", "Boolean"),
                    new System.Collections.Generic.KeyValuePair<string, string>("PluginProperties[0].BooleanValue", "true")
                })
            };
            // The Referrer is the form's own URL. The next assertion expects the save to redirect
            // back to that same path once the base URL is removed.
            request.Headers.Referrer = new System.Uri(site.Url(url));
            Assert.Equal(url, client.SendAsync(request).Result.Headers.Location.OriginalString.Replace(site.Url(""), ""));
            // The form sent no IsVisible field, so the row reads 0 for it. Order and
            // OutputCacheDuration keep the posted 3 and 60, so the joined text is "0|3|60".
            Assert.Equal("0|3|60", Database.Scalar("SELECT IsVisible || '|' || [Order] || '|' || OutputCacheDuration FROM PagePlugin WHERE Id = @p0", pluginId));
            // The Boolean property posted as "true" is stored as the text "1".
            Assert.Equal("1", Database.Scalar("SELECT Value FROM PagePluginProperty WHERE PagePluginId = @p0 AND [Key] = 'ShowDate'", pluginId));
        }
    }
}
