using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.OAuth;

namespace Mcms.AuthenticationService.Providers
{
    /// <summary>The token endpoint's authorization server provider (its grants come with the token endpoint's issue).</summary>
    public class SimpleAuthorizationServerProvider : OAuthAuthorizationServerProvider
    {
    }

    /// <summary>The token endpoint's refresh-token provider (its tokens come with the token endpoint's issue).</summary>
    public class SimpleRefreshTokenProvider : IAuthenticationTokenProvider
    {
    }
}
