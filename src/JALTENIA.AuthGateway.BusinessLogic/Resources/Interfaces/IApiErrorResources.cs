/*
 * Declares factories for the general API error messages, each returning an ErrorMessage. The field
 * checks take an error code and a field name, and the length checks also take the limit.
 */
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Public;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;

namespace JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces
{
    public interface IApiErrorResources
    {
        ErrorMessage GenericError();
        ErrorMessage NotFound();
        ErrorMessage CannotSetId();
        ErrorMessage InsufficientPermissions();
        ErrorMessage InvalidPassword();
        ErrorMessage FieldRequired(string code, string fieldName);
        ErrorMessage FieldMinLength(string code, string fieldName, int minLength);
        ErrorMessage FieldMaxLength(string code, string fieldName, int maxLength);
    }
}
