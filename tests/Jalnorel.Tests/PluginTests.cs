/*
 * These tests cover uploading, listing and removing plugins through the admin plugin screens. Zip
 * builds an archive in memory from name/content pairs. Upload posts the archive as multipart form
 * data and reduces the answer to "installed" on a redirect, or otherwise to the decoded page text
 * that holds the refusal message. Grid reads the plugin grid's JSON, filtered by name or not.
 * Installed files are also checked on disk under src/Modules/Plugins in the repository root.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace Jalnorel.Tests
{
    [Collection("Site")]
    public class PluginTests
    {
        private readonly SiteFixture site;

        public PluginTests(SiteFixture site)
        {
            this.site = site;
        }

        /// <summary>
        /// The arguments come in pairs, an entry path followed by its text, written as UTF-8.
        /// leaveOpen is true so the MemoryStream stays usable once the archive is disposed.
        /// Disposing the archive first writes its central directory, which ToArray then includes.
        /// </summary>
        private static byte[] Zip(params string[] entries)
        {
            var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                for (int i = 0; i < entries.Length; i += 2)
                    using (var writer = new StreamWriter(zip.CreateEntry(entries[i]).Open(), Encoding.UTF8))
                        writer.Write(entries[i + 1]);
            return stream.ToArray();
        }

        /// <summary>
        /// PluginName is sent empty unless a name is given. The tests give one only for the update
        /// upload of an installed plugin.
        /// </summary>
        private string Upload(HttpClient client, byte[] zip, string fileName, string pluginName = "")
        {
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(pluginName), "PluginName");
            form.Add(new ByteArrayContent(zip), "zipPostFile", fileName);
            var response = client.PostAsync(site.Url("/talnovio/Plugin/PluginInfo"), form).Result;
            // Any status other than 302 Found is treated as a refusal. The HTML-decoded body is
            // returned so its message can be matched as plain text.
            return response.StatusCode == HttpStatusCode.Found ? "installed" : WebUtility.HtmlDecode(response.Content.ReadAsStringAsync().Result);
        }

        private string Grid(HttpClient client, string name)
        {
            // A null name reads the first grid page unfiltered. Otherwise the grid filter syntax
            // field~eq~'value' selects the exact name.
            var fields = name == null ? new[] { "page", "1" } : new[] { "page", "1", "filter", "Name~eq~'" + name + "'" };
            return site.Post(client, "/talnovio/Plugin/PluginGridRead", fields).Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void A_plugin_zip_is_installed_listed_for_recycle_and_removed()
        {
            var client = site.SignIn();
            // Six hex characters from a new GUID make the plugin name unique for each run.
            var name = "TestPlugin" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var zip = Zip("plugin.json", "{\"PluginName\":\"" + name + "\"}", "Views/Test/Index.cshtml", "<p>test</p>");
            Assert.Equal("installed", Upload(client, zip, name + ".zip"));
            Assert.Contains("\"PluginName\":\"" + name + "\"", Grid(client, name));
            Assert.Contains("Yeniden başlatma bekliyor", WebUtility.HtmlDecode(client.GetAsync(site.Url("/talnovio/Plugin")).Result.Content.ReadAsStringAsync().Result));
            // Uploading the same zip again is refused with the already-installed message.
            Assert.Contains("daha önce sisteme yüklenmiştir", Upload(client, zip, name + ".zip"));
            Assert.Contains("\"PluginName\":\"" + name + "\"", Grid(client, null));
            // An update upload for this plugin whose zip has no plugin.json is refused with a
            // message naming that file. The view file installed earlier stays on disk.
            Assert.Contains("plugin.json", Upload(client, Zip("readme.txt", "no info file"), "update.zip", name));
            Assert.True(File.Exists(Path.Combine(SiteFixture.Root(), "src", "Modules", "Plugins", name, "Views", "Test", "Index.cshtml")));

            // DeletePluginById answers the JSON string "success". After that the filtered grid
            // reports a total of 0.
            Assert.Equal("\"success\"", site.Post(client, "/talnovio/Plugin/DeletePluginById?pluginName=" + name).Content.ReadAsStringAsync().Result);
            Assert.Contains("\"Total\":0", Grid(client, name));
        }

        [Fact]
        public void Uploads_that_are_not_a_safe_plugin_zip_are_refused_with_their_messages()
        {
            var client = site.SignIn();
            Assert.Contains("Zip file alanı boş geçilemez!", Upload(client, new byte[0], "empty.zip"));
            Assert.Contains("sadece zip dosyası yüklenebilir", Upload(client, Encoding.UTF8.GetBytes("text"), "notes.txt"));
            Assert.Contains("Zip dosyası geçersiz bir dosya yolu içeriyor", Upload(client, Zip("plugin.json", "{\"PluginName\":\"Escape\"}", "../../escaped.txt", "x"), "escape.zip"));
            Assert.Contains("Geçersiz plugin adı", Upload(client, Zip("plugin.json", "{\"PluginName\":\"..\"}"), "dots.zip"));
            Assert.Contains("\"Total\":0", Grid(client, "Escape"));
        }
    }
}
