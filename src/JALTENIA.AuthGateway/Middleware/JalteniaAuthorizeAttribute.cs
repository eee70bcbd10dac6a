/*
 * Runs as an MVC authorization filter before the action. It reads the caller's principal, gets the
 * authentication service and error resources from the request's services, and on a failed check
 * sets context.Result to the error with its own status code, which stops the action. Leaving
 * Result unset lets the action run.
 */
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace JALTENIA.AuthGateway.Middleware
{
    /// <summary>
    /// Lets only callers with a valid token through (401 NotSignedIn otherwise). When permissions
    /// are named, the token's session (its "sid" claim) must hold at least one of them (401
    /// InsufficientPermissions otherwise).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class JalteniaAuthorizeAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public string[] Permissions { get; }

        public JalteniaAuthorizeAttribute(params string[] permissions)
        {
            Permissions = permissions;
        }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var services = context.HttpContext.RequestServices;
            var user = context.HttpContext.User;

            // A caller who is not authenticated, or whose sid claim is missing or not a Guid, gets
            // NotSignedIn. The parsed Guid is then used for the permission check.
            if (user.Identity?.IsAuthenticated != true || !Guid.TryParse(user.FindFirst("sid")?.Value, out var sessionId))
            {
                var error = services.GetRequiredService<IAuthenticationServiceResources>().NotSignedIn();
                context.Result = new ObjectResult(error) { StatusCode = error.StatusCode };
                return;
            }

            // Services come from the request's container because the attribute is built by the
            // runtime, not by dependency injection. With no permissions named, being signed in is
            // enough.
            if (Permissions.Length > 0 && !await services.GetRequiredService<IAuthenticationService>().SessionHasPermissions(sessionId, Permissions))
            {
                var error = services.GetRequiredService<IApiErrorResources>().InsufficientPermissions();
                context.Result = new ObjectResult(error) { StatusCode = error.StatusCode };
            }
        }
    }
}
