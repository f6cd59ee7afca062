/*
 * These tests check the admin sign-in form, the refusal message for bad credentials, redirection
 * of anonymous users and the not-found page. The fixture's clients keep cookies and do not follow
 * redirects. That lets the tests read each 302 and its Location header directly.
 */
using System.Net;
using Xunit;

namespace Jalnorel.Tests
{
    [Collection("Site")]
    public class SignInTests
    {
        private readonly SiteFixture site;

        public SignInTests(SiteFixture site)
        {
            this.site = site;
        }

        [Fact]
        public void Administrator_signs_in_and_reaches_the_dashboard()
        {
            var client = site.Client();
            var response = site.Post(client, "/talnovio/Account/Login", "userName", "admin", "password", "Admin.123");
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            // Location may be absolute, so removing the site's base URL leaves only the path,
            // "/talnovio".
            Assert.Equal("/talnovio", response.Headers.Location.ToString().Replace(site.Url(""), ""));
            var dashboard = client.GetAsync(site.Url("/talnovio/")).Result;
            Assert.Equal(HttpStatusCode.OK, dashboard.StatusCode);
            Assert.Contains("Hoş geldiniz, admin", dashboard.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// A wrong password and an unknown user get the same status 200 page with the same message.
        /// The client gets no session, because its next secure request is redirected.
        /// </summary>
        [Theory]
        [InlineData("admin", "wrong")]
        [InlineData("nobody", "Admin.123")]
        public void Wrong_password_or_unknown_user_is_refused_with_the_message(string userName, string password)
        {
            var client = site.Client();
            var response = site.Post(client, "/talnovio/Account/Login", "userName", userName, "password", password);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("Hesap Devre Dışı!", response.Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.Found, client.GetAsync(site.Url("/talnovio/Home/Index")).Result.StatusCode);
        }

        [Fact]
        public void Anonymous_request_to_a_secure_screen_goes_to_the_sign_in_screen()
        {
            var response = site.Client().GetAsync(site.Url("/talnovio/List/Index")).Result;
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            // The redirect to the sign-in screen carries the requested address as ReturnUrl.
            Assert.StartsWith("/talnovio/Account/Login?ReturnUrl=", response.Headers.Location.OriginalString.Replace(site.Url(""), ""));
        }

        [Fact]
        public void Unknown_url_answers_the_not_found_page()
        {
            var client = site.SignIn();
            // An unknown admin controller and an unknown public path both answer 404 with the
            // not-found page text.
            foreach (var path in new[] { "/talnovio/Nope/Index", "/no/such/page" })
            {
                var response = client.GetAsync(site.Url(path)).Result;
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                Assert.Contains("Sayfa bulunamadı", response.Content.ReadAsStringAsync().Result);
            }
        }
    }
}
