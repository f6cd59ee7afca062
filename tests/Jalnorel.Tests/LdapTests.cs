/*
 * Launches a directory server script once per test class on a free port and checks site sign-in
 * under different authentication options. DirectoryFixture starts the script through bash, polls
 * the port until a TCP connect succeeds, and on dispose sends it SIGTERM. Each LdapTests instance
 * signs in an admin and inserts two directory-flagged users if they are missing. Each test then
 * switches the authentication option through the settings form and sets it back to "1" in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JALNORELServiceLibrary;
using Xunit;

namespace Jalnorel.Tests
{
    /// <summary>The directory stand-in (stubs/ldap/start-ldap.sh) on a free port.</summary>
    public class DirectoryFixture : IDisposable
    {
        private readonly Process process;

        public DirectoryFixture()
        {
            var root = SiteFixture.Root();
            // Two separate free ports: this one, passed as LDAP_PORT, is the one the tests and the
            // site connect to; the second is passed as SLAPD_PORT.
            Port = SiteFixture.FreePort();
            var start = new ProcessStartInfo("bash", Path.Combine(root, "stubs", "ldap", "start-ldap.sh")) { UseShellExecute = false };
            start.EnvironmentVariables["LDAP_PORT"] = Port.ToString();
            start.EnvironmentVariables["SLAPD_PORT"] = SiteFixture.FreePort().ToString();
            process = Process.Start(start);
            // Up to 100 attempts, with the 100 ms sleep in the increment clause, so roughly 10
            // seconds in all. A refused connect is swallowed so the loop retries, and the first
            // success returns from the constructor.
            for (var i = 0; i < 100; i++, Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        return;
                }
                catch (SocketException)
                {
                }
            }
            // Reached only when every attempt failed.
            throw new TimeoutException("The directory stand-in did not start");
        }

        public int Port { get; private set; }

        public void Dispose()
        {
            // Runs kill with TERM and waits for kill itself, then gives the script up to 10
            // seconds to exit.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit(10000);
        }
    }

    [Collection("Site")]
    public class LdapTests : IClassFixture<DirectoryFixture>
    {
        private readonly SiteFixture site;
        private readonly DirectoryFixture directory;
        private readonly System.Net.Http.HttpClient admin;

        public LdapTests(SiteFixture site, DirectoryFixture directory)
        {
            this.site = site;
            this.directory = directory;
            admin = site.SignIn();
            // SQLite counts come back as long, hence the comparison with 0L. xUnit makes a new
            // instance for each test, and this check keeps the two users from being inserted a
            // second time.
            if (Database.Scalar("SELECT COUNT(*) FROM [User] WHERE UserName = 'alice'").Equals(0L))
                Database.Execute("INSERT INTO [User] (ContentId, Title, UserName, IsLDAPUser) VALUES (@p0, 'Alice', 'alice', 1), (@p1, 'Bob', 'bob', 1)", Guid.NewGuid(), Guid.NewGuid());
        }

        private string SignIn(string userName, string password)
        {
            var response = site.Post(site.Client(), "/talnovio/Account/Login", "userName", userName, "password", password);
            // A 302 Found counts as a successful sign-in; any other answer returns the decoded
            // page so callers can search it for the refusal text.
            return response.StatusCode == HttpStatusCode.Found ? "signed in" : WebUtility.HtmlDecode(response.Content.ReadAsStringAsync().Result);
        }

        private void Mode(string option, int? port = null)
        {
            // Every call rewrites the whole LDAP setting set. The port defaults to the fixture's,
            // and any other port points the site somewhere nothing listens.
            site.Post(admin, "/talnovio/Setting/index", "DefaultSiteLanguageId", "1", "UserAuthenticationOption", option, "LdapServer", "127.0.0.1",
                "LdapServerPort", (port ?? directory.Port).ToString(), "LdapServerUserName", "cn=admin,dc=jalnorel,dc=local", "LdapServerPassword", "Directory.1");
        }

        [Fact]
        public void In_ldap_mode_a_directory_account_signs_in_with_its_password_only_while_enabled()
        {
            Mode("2");
            try
            {
                Assert.Equal("signed in", SignIn("alice", "Alice.123"));
                Assert.Contains("Kullanıcı adınızı ve şifrenizi kontrol edip tekrar deneyiniz.", SignIn("alice", "wrong"));
                Assert.Contains("Hesap Devre Dışı!", SignIn("bob", "Bob.123"));
                Assert.Contains("Kullanıcı adı ve şifre boş geçilemez.", SignIn("alice", ""));
                // With no server on the new port, even the correct password gets the same generic
                // refusal as a wrong one.
                Mode("2", SiteFixture.FreePort());
                Assert.Contains("Kullanıcı adınızı ve şifrenizi kontrol edip tekrar deneyiniz.", SignIn("alice", "Alice.123"));
            }
            finally
            {
                Mode("1");
            }
        }

        [Fact]
        public void In_both_mode_a_local_and_a_directory_account_each_sign_in()
        {
            Mode("3");
            try
            {
                Assert.Equal("signed in", SignIn("alice", "Alice.123"));
                Assert.Equal("signed in", SignIn("admin", "Admin.123"));
                // Under option "3" the directory account still fails with the local admin's
                // password, so passwords do not cross between accounts.
                Assert.Contains("Kullanıcı adınızı ve şifrenizi kontrol edip tekrar deneyiniz.", SignIn("alice", "Admin.123"));
            }
            finally
            {
                Mode("1");
            }
        }
    }
}
