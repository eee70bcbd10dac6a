using Microsoft.AspNetCore.Authorization;

namespace JALTENIA.AuthGateway.Middleware
{
    /// <summary>
    /// Marks an action that any caller may reach without a token.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class JalteniaAnonymousAttribute : Attribute, IAllowAnonymous
    {
    }
}
