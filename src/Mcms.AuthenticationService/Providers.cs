/*
 * Supplies the OWIN OAuth token endpoint. Client authentication validates every client without
 * looking at its id. The password grant passes the user name and an MD5 hash of the password to
 * IUserManagerService.LogOn, then issues a bearer identity with the name, the id and one role
 * claim per role slug. Refresh tokens are random GUID strings mapped to tickets in an in-memory,
 * process-wide dictionary, and each is removed on first use.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Claims;
using System.Web.Security;
using JALNORELServiceLibrary;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.OAuth;

namespace Mcms.AuthenticationService.Providers
{
    /// <summary>The token endpoint's grants: any client, and a user's name and password checked as the local sign-in checks them.</summary>
    public class SimpleAuthorizationServerProvider : OAuthAuthorizationServerProvider
    {
        public override void ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            context.Validated();
        }

        public override void GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            // A null user name or password becomes an empty string. The password is hashed with
            // MD5 before LogOn, so the stored passwords must be held in the same hashed form.
            var account = ServiceHelper<IUserManagerService>.Use(s => s.LogOn(context.UserName ?? string.Empty, FormsAuthentication.HashPasswordForStoringInConfigFile(context.Password ?? string.Empty, "md5")));
            if (account.User == null)
            {
                context.SetError("invalid_grant", "Kullanıcı adı veya şifre hatalı.");
                return;
            }
            var identity = new ClaimsIdentity("Bearer");
            identity.AddClaim(new Claim(ClaimTypes.Name, account.User.UserName));
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, account.User.Id.ToString()));
            // One claim per UserRoleSites entry, so a slug held on several sites gives repeated
            // role claims.
            foreach (var role in account.UserRoleSites.Select(r => r.RoleSlug))
                identity.AddClaim(new Claim(ClaimTypes.Role, role));
            context.Validated(identity);
        }
    }

    /// <summary>Refresh tokens: each is made for a granted ticket and taken back once.</summary>
    public class SimpleRefreshTokenProvider : IAuthenticationTokenProvider
    {
        private static readonly ConcurrentDictionary<string, AuthenticationTicket> Tickets = new ConcurrentDictionary<string, AuthenticationTicket>();

        public void Create(AuthenticationTokenCreateContext context)
        {
            // Format "N" gives 32 hex digits with no hyphens.
            var token = System.Guid.NewGuid().ToString("N");
            Tickets[token] = context.Ticket;
            context.SetToken(token);
        }

        public void Receive(AuthenticationTokenReceiveContext context)
        {
            AuthenticationTicket ticket;
            // TryRemove makes each token single-use: a second refresh with the same token, or with
            // an unknown or null token, sets no ticket, and the refresh fails.
            if (context.Token != null && Tickets.TryRemove(context.Token, out ticket))
                context.SetTicket(ticket);
        }
    }
}
