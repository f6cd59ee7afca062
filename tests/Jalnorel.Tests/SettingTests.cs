/*
 * These tests post the admin settings form and check that the saved default language and user
 * authentication mode reach SettingContext.Current, read inside this test process. SiteFixture
 * points JALNOREL_DB at the site's database in this process as well, so SettingContext and the
 * service calls read what the site saved.
 */
using System.Net;
using JALNOREL.Common;
using JALNORELServiceLibrary;
using Xunit;

namespace Jalnorel.Tests
{
    [Collection("Site")]
    public class SettingTests
    {
        private readonly SiteFixture site;

        public SettingTests(SiteFixture site)
        {
            this.site = site;
        }

        /// <summary>
        /// Each save also sends an LDAP server and port and a non-numeric mail port. The save is
        /// still expected to redirect, so the bad number does not stop it.
        /// </summary>
        private void Save(System.Net.Http.HttpClient client, string language, string mode)
        {
            var response = site.Post(client, "/talnovio/Setting/index", "DefaultSiteLanguageId", language, "UserAuthenticationOption", mode,
                "LdapServer", "ldap.test", "LdapServerPort", "3389", "MailServerPort", "not a number");
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
        }

        [Fact]
        public void Saved_language_and_mode_reach_SettingContext_and_ldap_fields_wait_for_a_directory_mode()
        {
            var client = site.SignIn();
            try
            {
                // Language 2 with mode 1 gives "en" and "local". No Ldap section is built, and the
                // posted LDAP server is not stored.
                Save(client, "2", "1");
                var context = SettingContext.Current;
                Assert.Equal("en", context.DefaultLanguage);
                Assert.Equal("local", context.UserManagement.Type);
                Assert.Null(context.UserManagement.Ldap);
                Assert.NotEqual("ldap.test", ServiceHelper<ISettingManagerService>.Use(s => s.GetSettings()).LdapServer);

                // Mode 3 gives "both". The LDAP server is now kept, and its port is parsed to
                // 3389. The settings page shows option 3 as selected.
                Save(client, "1", "3");
                context = SettingContext.Current;
                Assert.Equal("tr", context.DefaultLanguage);
                Assert.Equal("both", context.UserManagement.Type);
                Assert.Equal("ldap.test", context.UserManagement.Ldap.Server);
                Assert.Equal(3389, context.UserManagement.Ldap.Port);
                Assert.Contains("selected=\"selected\" value=\"3\"", client.GetAsync(site.Url("/talnovio/Setting")).Result.Content.ReadAsStringAsync().Result);
            }
            finally
            {
                // Runs even after a failed assertion, so later tests on the shared site see
                // language 1 and mode 1 again.
                Save(client, "1", "1");
            }
        }
    }
}
