// Stand-in for Owin, Microsoft.Owin and Microsoft.Owin.Security.OAuth (Katana), which no registry here serves.
// Only what App_Start/Startup.cs calls: the app builder, PathString, the OAuth options and the two Use… extensions,
// which keep the options on the app builder.
using System;
using System.Collections.Generic;
using Microsoft.Owin;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.OAuth;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class OAuthAppBuilderExtensions
    {
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            app.Properties[typeof(OAuthAuthorizationServerOptions).FullName] = options;
            return app;
        }

        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            app.Properties[typeof(OAuthBearerAuthenticationOptions).FullName] = options;
            return app;
        }
    }
}

namespace Microsoft.Owin
{
    public struct PathString
    {
        public PathString(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }
}

namespace Microsoft.Owin.Security.Infrastructure
{
    public interface IAuthenticationTokenProvider
    {
    }
}

namespace Microsoft.Owin.Security.OAuth
{
    public interface IOAuthAuthorizationServerProvider
    {
    }

    public class OAuthAuthorizationServerProvider : IOAuthAuthorizationServerProvider
    {
    }

    public class OAuthBearerAuthenticationOptions
    {
    }

    public class OAuthAuthorizationServerOptions
    {
        public bool AllowInsecureHttp { get; set; }
        public PathString TokenEndpointPath { get; set; }
        public TimeSpan AccessTokenExpireTimeSpan { get; set; }
        public IOAuthAuthorizationServerProvider Provider { get; set; }
        public IAuthenticationTokenProvider RefreshTokenProvider { get; set; }
    }
}
