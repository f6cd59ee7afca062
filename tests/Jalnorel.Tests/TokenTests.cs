/*
 * This test checks the /token endpoint's password and refresh_token grants. Each call posts a form
 * from a new client without cookies and parses the JSON answer with Json.NET. The access token is
 * then used as a bearer header to reach the admin dashboard.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalnorel.Tests
{
    [Collection("Site")]
    public class TokenTests
    {
        private readonly SiteFixture site;

        public TokenTests(SiteFixture site)
        {
            this.site = site;
        }

        private JObject Token(params string[] fields)
        {
            return JObject.Parse(site.Post(site.Client(), "/token", fields).Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Password_grant_gives_tokens_a_refresh_token_works_once_and_a_wrong_password_is_invalid_grant()
        {
            var granted = Token("grant_type", "password", "username", "admin", "password", "Admin.123");
            Assert.Equal("bearer", (string)granted["token_type"]);
            // The access token lives 1800 seconds, which is 30 minutes.
            Assert.Equal(1800, (int)granted["expires_in"]);
            var client = site.Client();
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + granted["access_token"]);
            // This client has no sign-in cookie, so the 200 shows the bearer header alone is
            // enough.
            Assert.Equal(HttpStatusCode.OK, client.GetAsync(site.Url("/talnovio/")).Result.StatusCode);

            var refreshed = Token("grant_type", "refresh_token", "refresh_token", (string)granted["refresh_token"]);
            Assert.NotEqual((string)granted["access_token"], (string)refreshed["access_token"]);
            // The same refresh token used a second time gets invalid_grant, so each refresh token
            // works once.
            Assert.Equal("invalid_grant", (string)Token("grant_type", "refresh_token", "refresh_token", (string)granted["refresh_token"])["error"]);
            Assert.Equal("invalid_grant", (string)Token("grant_type", "password", "username", "admin", "password", "wrong")["error"]);
        }
    }
}
