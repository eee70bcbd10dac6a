using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace JALTENIA.AuthGateway.Middleware
{
    /// <summary>
    /// Lets only callers on this machine (a loopback address) through; others get 403.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class JalteniaInternalAttribute : Attribute, IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            var address = context.HttpContext.Connection.RemoteIpAddress;
            if (address == null || !IPAddress.IsLoopback(address))
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
        }
    }
}
