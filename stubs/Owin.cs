// Stand-in for Owin, Microsoft.Owin, Microsoft.Owin.Security.OAuth and Microsoft.Owin.Host.SystemWeb (Katana), which no
// registry here serves. What App_Start/Startup.cs and the token providers use: the app builder, PathString, the OAuth
// options, the two Use… extensions (they keep the options on the app builder), the providers' contexts and, as the host,
// an HTTP module that runs the Startup named by the "owin:appStartup" setting, answers the token endpoint by calling the
// providers and sets the request's user from a bearer token. Access tokens live in memory; it is a plain stand-in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Claims;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.OAuth;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public class AppBuilder : IAppBuilder
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public IDictionary<string, object> Properties
        {
            get { return properties; }
        }
    }

    public static class OAuthAppBuilderExtensions
    {
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            // Katana's UseOAuthAuthorizationServer adds the authorization server middleware to the
            // pipeline; this stub only stores the options in Properties, where OwinHttpModule.Init
            // reads them back.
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
        /// <summary>
        /// Katana's PathString throws for a non-empty value that does not start with '/'; this stub
        /// accepts any string.
        /// </summary>
        public PathString(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }
}

namespace Microsoft.Owin.Security
{
    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity)
        {
            Identity = identity;
        }

        public ClaimsIdentity Identity { get; private set; }
    }
}

namespace Microsoft.Owin.Security.Infrastructure
{
    using Microsoft.Owin.Security;

    public interface IAuthenticationTokenProvider
    {
        void Create(AuthenticationTokenCreateContext context);
        void Receive(AuthenticationTokenReceiveContext context);
    }

    public class AuthenticationTokenCreateContext
    {
        public AuthenticationTokenCreateContext(AuthenticationTicket ticket)
        {
            Ticket = ticket;
        }

        public AuthenticationTicket Ticket { get; private set; }
        public string Token { get; private set; }

        public void SetToken(string token)
        {
            Token = token;
        }
    }

    public class AuthenticationTokenReceiveContext
    {
        public AuthenticationTokenReceiveContext(string token)
        {
            Token = token;
        }

        public string Token { get; private set; }
        public AuthenticationTicket Ticket { get; private set; }

        public void SetTicket(AuthenticationTicket ticket)
        {
            Ticket = ticket;
        }
    }
}

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>What the token endpoint asks of a provider: whether the client may ask, and whether the user's credentials grant.</summary>
    public abstract class OAuthAuthorizationServerProvider
    {
        /// <summary>
        /// In Katana these provider methods are virtual and return Task; here they are abstract and
        /// synchronous.
        /// </summary>
        public abstract void ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context);
        public abstract void GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context);
    }

    public abstract class OAuthContext
    {
        public string Error { get; private set; }
        public string ErrorDescription { get; private set; }

        public void SetError(string error, string description = null)
        {
            Error = error;
            ErrorDescription = description;
        }
    }

    public class OAuthValidateClientAuthenticationContext : OAuthContext
    {
        public bool IsValidated { get; private set; }

        public void Validated()
        {
            IsValidated = true;
        }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : OAuthContext
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public ClaimsIdentity Identity { get; private set; }

        public void Validated(ClaimsIdentity identity)
        {
            Identity = identity;
        }
    }

    public class OAuthBearerAuthenticationOptions
    {
    }

    public class OAuthAuthorizationServerOptions
    {
        public bool AllowInsecureHttp { get; set; }
        public PathString TokenEndpointPath { get; set; }
        public TimeSpan AccessTokenExpireTimeSpan { get; set; }
        public OAuthAuthorizationServerProvider Provider { get; set; }
        public IAuthenticationTokenProvider RefreshTokenProvider { get; set; }
    }
}

namespace Microsoft.Owin.Host.SystemWeb
{
    using Microsoft.Owin.Security;
    using Microsoft.Owin.Security.Infrastructure;
    using Microsoft.Owin.Security.OAuth;
    using Newtonsoft.Json;

    /// <summary>The host: runs the Startup of "owin:appStartup", answers its token endpoint and reads bearer tokens.</summary>
    public class OwinHttpModule : IHttpModule
    {
        private static readonly object Lock = new object();
        private static readonly ConcurrentDictionary<string, KeyValuePair<AuthenticationTicket, DateTime>> AccessTokens = new ConcurrentDictionary<string, KeyValuePair<AuthenticationTicket, DateTime>>();
        private static OAuthAuthorizationServerOptions server;

        public void Init(HttpApplication application)
        {
            lock (Lock)
            {
                if (server == null)
                {
                    var app = new global::Owin.AppBuilder();
                    var startup = Activator.CreateInstance(Type.GetType(ConfigurationManager.AppSettings["owin:appStartup"], true));
                    startup.GetType().GetMethod("Configuration").Invoke(startup, new object[] { app });
                    server = (OAuthAuthorizationServerOptions)app.Properties[typeof(OAuthAuthorizationServerOptions).FullName];
                }
            }
            application.BeginRequest += (sender, e) => TokenEndpoint(((HttpApplication)sender).Context);
            application.PostAuthenticateRequest += (sender, e) => Bearer(((HttpApplication)sender).Context);
        }

        private static void Answer(HttpContext context, int status, object body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(body));
            context.ApplicationInstance.CompleteRequest();
        }

        private static void TokenEndpoint(HttpContext context)
        {
            // AllowInsecureHttp is never read in this stub, so the token endpoint also answers
            // over plain HTTP, whereas Katana's server refuses non-HTTPS requests when it is
            // false.
            if (!string.Equals(context.Request.Path, server.TokenEndpointPath.Value, StringComparison.OrdinalIgnoreCase) || context.Request.HttpMethod != "POST")
                return;
            var form = context.Request.Form;
            var client = new OAuthValidateClientAuthenticationContext();
            server.Provider.ValidateClientAuthentication(client);
            if (!client.IsValidated)
            {
                Answer(context, 400, new { error = client.Error ?? "invalid_client" });
                return;
            }
            AuthenticationTicket ticket = null;
            string error = "unsupported_grant_type", description = null;
            if (form["grant_type"] == "password")
            {
                var grant = new OAuthGrantResourceOwnerCredentialsContext { UserName = form["username"], Password = form["password"] };
                server.Provider.GrantResourceOwnerCredentials(grant);
                ticket = grant.Identity == null ? null : new AuthenticationTicket(grant.Identity);
                error = grant.Error ?? "invalid_grant";
                description = grant.ErrorDescription;
            }
            else if (form["grant_type"] == "refresh_token")
            {
                var receive = new AuthenticationTokenReceiveContext(form["refresh_token"]);
                server.RefreshTokenProvider.Receive(receive);
                ticket = receive.Ticket;
                error = "invalid_grant";
            }
            if (ticket == null)
            {
                Answer(context, 400, new { error = error, error_description = description });
                return;
            }
            // Katana issues access tokens as protected, self-contained tickets; this stub issues
            // random strings that are looked up in the static AccessTokens map, so they last only
            // as long as the app domain.
            var accessToken = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            AccessTokens[accessToken] = new KeyValuePair<AuthenticationTicket, DateTime>(ticket, DateTime.UtcNow.Add(server.AccessTokenExpireTimeSpan));
            var create = new AuthenticationTokenCreateContext(ticket);
            server.RefreshTokenProvider.Create(create);
            Answer(context, 200, new { access_token = accessToken, token_type = "bearer", expires_in = (int)server.AccessTokenExpireTimeSpan.TotalSeconds, refresh_token = create.Token });
        }

        private static void Bearer(HttpContext context)
        {
            var header = context.Request.Headers["Authorization"];
            KeyValuePair<AuthenticationTicket, DateTime> entry;
            if (header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                && AccessTokens.TryGetValue(header.Substring(7).Trim(), out entry) && entry.Value > DateTime.UtcNow)
                context.User = new ClaimsPrincipal(entry.Key.Identity);
        }

        public void Dispose()
        {
        }
    }
}
