/*
 * Exercises the file manager endpoints against the real documents folder under the site root. The
 * first test creates a uniquely named folder, renames it, and uploads three files in one multipart
 * post. It then checks the grid listing, direct serving and the search by name. Its finally block
 * deletes every directory matching the folder prefix, whether or not the assertions passed. The
 * second test inserts a user who lacks the admin role and checks that the folder commands and
 * folder creation are refused and that nothing appears on disk.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using JALNORELServiceLibrary;
using Xunit;

namespace Jalnorel.Tests
{
    [Collection("Site")]
    public class FileTests
    {
        private readonly SiteFixture site;

        public FileTests(SiteFixture site)
        {
            this.site = site;
        }


        [Fact]
        public void A_file_uploaded_into_a_new_folder_is_listed_with_its_size_and_found_by_name()
        {
            var client = site.SignIn();
            // Eight hex digits from a new Guid keep the name unique across runs, and the shared
            // prefix lets cleanup find both the first name and the renamed one.
            var folder = "test" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var path = "/documents/" + folder;
            try
            {
                Assert.Contains("CurrentFolderId", site.Get(client, "/talnovio/File/GetFolderMenuItemWindow?command=newFolder&folderPath=/documents&currentFolderId=0"));
                // A create with no old name is expected to answer "2" and a rename with
                // oldFolderName to answer "1". The folder is first made as name+"x" so that the
                // rename lands on the final name.
                Assert.Equal("2", site.Post(client, "/talnovio/File/NewOrUpdateFolder", "folderName", folder + "x", "CurrentFolderId", "0").Content.ReadAsStringAsync().Result);
                Assert.Equal("1", site.Post(client, "/talnovio/File/NewOrUpdateFolder", "folderName", folder, "oldFolderName", folder + "x", "CurrentFolderId", "0").Content.ReadAsStringAsync().Result);
                Assert.Contains("\"id\":\"" + path + "\"", site.Get(client, "/talnovio/File/GetFolders?id=0"));

                var upload = new MultipartFormDataContent();
                upload.Add(new StringContent(path), "folderPath");
                // 3 * 1024 + 10 = 3082 bytes, which the grid is expected to show as FileSize 3,
                // i.e. 3082 / 1024 truncated.
                upload.Add(new ByteArrayContent(new byte[3 * 1024 + 10]), "attachments", "rapor.pdf");
                upload.Add(new ByteArrayContent(new byte[10]), "attachments", "not.txt");
                // Fetched directly later, this page must come back as its literal text, not as
                // evaluated output.
                upload.Add(new StringContent("<%= 6*7 %>"), "attachments", "sayfa.aspx");
                Assert.Equal(HttpStatusCode.OK, client.PostAsync(site.Url("/talnovio/File/UploadFile"), upload).Result.StatusCode);

                var listed = site.Get(client, "/talnovio/File/GetFilesForGrid?folderPath=" + path);
                Assert.Contains("\"Total\":3", listed);
                Assert.Equal("<%= 6*7 %>", site.Get(client, path + "/sayfa.aspx"));
                Assert.Contains("\"Filename\":\"rapor.pdf\",\"IsImage\":false,\"FileDirectory\":\"" + path + "/rapor.pdf\"", listed);
                Assert.Contains("\"FileSize\":3", listed);
                var found = site.Get(client, "/talnovio/File/GetFilesByName?id=" + path + "&searchCriteria=rap");
                Assert.Contains("rapor.pdf", found);
                Assert.DoesNotContain("not.txt", found);
            }
            finally
            {
                // Runs even when an assertion fails. It recursively removes every directory under
                // src/documents whose name starts with the folder prefix, including the pre-rename
                // name if the rename never happened.
                foreach (var directory in Directory.GetDirectories(Path.Combine(SiteFixture.Root(), "src", "documents"), folder + "*"))
                    Directory.Delete(directory, true);
            }
        }


        [Fact]
        public void A_user_without_the_admin_role_is_refused_a_new_folder()
        {
            // The password is stored as the MD5 hash form produced by FormsAuthentication, not as
            // plain text.
            Database.Execute("INSERT INTO [User] (ContentId, Title, UserName, Password) VALUES (@p0, 'Okur', 'reader', @p1)", Guid.NewGuid(),
                System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile("Reader.1", "md5"));
            var client = site.SignIn("reader", "Reader.1");
            foreach (var command in new[] { "newFolder", "edit" })
                Assert.Contains("yetkiniz bulunmamaktadır!", site.Get(client, "/talnovio/File/GetFolderMenuItemWindow?command=" + command + "&folderPath=/documents&currentFolderId=/documents/x"));
            var folder = "reader" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.Contains("yetkiniz bulunmamaktadır!", site.Post(client, "/talnovio/File/NewOrUpdateFolder", "folderName", folder, "CurrentFolderId", "0").Content.ReadAsStringAsync().Result);
            // The refusal must hold on disk too, not only in the response text.
            Assert.False(Directory.Exists(Path.Combine(SiteFixture.Root(), "src", "documents", folder)));
        }
    }
}
