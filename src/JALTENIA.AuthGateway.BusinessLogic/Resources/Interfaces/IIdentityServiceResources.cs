/*
 * Declares the single error message the identity service reports when resources overlap.
 */
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;

namespace JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces
{
    public interface IIdentityServiceResources
    {
        ErrorMessage ResourcesOverlapping();
    }
}
