/*
 * Declares the two steps of an external login: starting it for a provider and service key, then
 * handling the callback's code and state. Each step yields a string result.
 */
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;

namespace JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces
{
    public interface IExternalAuthenticationService
    {
        Task<Result<string>> AuthenticateAsync(string provider, string serviceKey, string returnUrl, string ip, string callbackUrl);
        Task<Result<string>> AuthenticateCallbackAsync(string code, string state, string issuer, string ip, string callbackUrl, Action<string> setReturnUrl);
    }
}
