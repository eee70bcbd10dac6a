/*
 * Declares the error messages the authentication flow can report, grouped as backend login and
 * session failures and external-provider failures. No member takes an argument, and each returns
 * an ErrorMessage.
 */
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;

namespace JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces
{
    public interface IAuthenticationServiceResources
    {
        // Backend
        ErrorMessage InvalidServiceKey();
        ErrorMessage LoginNotEnabled();
        ErrorMessage DisabledServiceKey();
        ErrorMessage EmptyUsernameOrPassword();
        ErrorMessage InvalidUsernameOrPassword();
        ErrorMessage UserLockedOut();
        ErrorMessage InvalidProject();
        ErrorMessage InvalidIdentityMapping();
        ErrorMessage CannotDeremineIdentity();
        ErrorMessage NotSignedIn();
        ErrorMessage SessionExpired();

        // External
        ErrorMessage ExternalProviderNotFound();
        ErrorMessage FailedToFetchDiscoveryDocument();
        ErrorMessage InvalidExternalRequest();
    }
}
