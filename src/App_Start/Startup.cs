/*
 * Configures OWIN OAuth for the app. Configuration calls ConfigureAuth, which registers an
 * authorization server that issues 30-minute access tokens at the token endpoint path. The server
 * uses simple providers to check credentials and to handle refresh tokens. ConfigureAuth then adds
 * bearer-token authentication, whose options are exposed through a static property.
 */
using System.Web.Http;
using JALNOREL.Common.Models.Enumeration;
using Owin;
using Mcms.AuthenticationService.Providers;
using Microsoft.Owin;
using Microsoft.Owin.Security.OAuth;

namespace Jalnorel.UI.App_Start
{
    public class Startup
    {
        public static OAuthBearerAuthenticationOptions OAuthBearerOptions { get; private set; }
        public void ConfigureAuth(IAppBuilder app)
        {
            // The options live in a static property, so each ConfigureAuth call replaces them and
            // the most recent call's instance is the one exposed.
            OAuthBearerOptions = new OAuthBearerAuthenticationOptions();
            OAuthAuthorizationServerOptions authorizationServerOptions = new OAuthAuthorizationServerOptions
            {
                AllowInsecureHttp = true,
                TokenEndpointPath = new PathString(AuthConstant.TokenEndpointPath),
                AccessTokenExpireTimeSpan = System.TimeSpan.FromMinutes(30),
                Provider = new SimpleAuthorizationServerProvider(),
                RefreshTokenProvider = new SimpleRefreshTokenProvider()
            };

            // The authorization server is registered before bearer authentication, so the token
            // endpoint is in the pipeline ahead of the bearer middleware.
            app.UseOAuthAuthorizationServer(authorizationServerOptions);
            app.UseOAuthBearerAuthentication(OAuthBearerOptions);
        }

        public void Configuration(IAppBuilder app)
        {
            ConfigureAuth(app);
        }

    }
}
