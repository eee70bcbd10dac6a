/*
 * Builds the ErrorMessage objects that services put into failed Results, with one factory method
 * for each kind of error. Each call returns a new ErrorMessage with a code, level 1, an HTTP
 * status and a description from the ApiErrorResource string table. The fixed errors carry their
 * own code. The field validation methods take the code from the caller and format the field name,
 * and the length limit where there is one, into the description.
 */
using JALTENIA.AuthGateway.BusinessLogic.Resources.Data;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;

namespace JALTENIA.AuthGateway.BusinessLogic.Resources
{
    public class ApiErrorResources : IApiErrorResources
    {
        /// <summary>
        /// Used by SettingService when a new setting arrives with a non-zero Id, giving code 1107
        /// and status 400.
        /// </summary>
        public ErrorMessage CannotSetId()
        {
            return new ErrorMessage
            {
                Code = "1107",
                Level = 1,
                StatusCode = 400,
                Description = ApiErrorResource.CannotSetId
            };
        }

        public ErrorMessage GenericError()
        {
            return new ErrorMessage
            {
                Code = "1001",
                Level = 1,
                StatusCode = 500,
                Description = ApiErrorResource.GenericError
            };
        }

        public ErrorMessage NotFound()
        {
            return new ErrorMessage
            {
                Code = "1106",
                Level = 1,
                StatusCode = 404,
                Description = ApiErrorResource.NotFound
            };
        }

        public ErrorMessage InsufficientPermissions()
        {
            return new ErrorMessage
            {
                Code = "1209",
                Level = 1,
                StatusCode = 401,
                Description = ApiErrorResource.InsufficientPermissions
            };
        }

        /// <summary>
        /// The caller supplies the code, so each validated field can have its own. All three field
        /// methods share status 422, and fieldName is passed as format argument {0}.
        /// </summary>
        public ErrorMessage FieldRequired(string code, string fieldName)
        {
            return new ErrorMessage
            {
                Code = code,
                Level = 1,
                StatusCode = 422,
                Description = string.Format(ApiErrorResource.FieldRequired, fieldName)
            };
        }

        /// <summary>
        /// minLength becomes format argument {1}, so the resource text decides where it appears.
        /// For example, fieldName "Email" with 5 gives {0}=Email and {1}=5.
        /// </summary>
        public ErrorMessage FieldMinLength(string code, string fieldName, int minLength)
        {
            return new ErrorMessage
            {
                Code = code,
                Level = 1,
                StatusCode = 422,
                Description = string.Format(ApiErrorResource.FieldMinLength, fieldName, minLength)
            };
        }

        public ErrorMessage FieldMaxLength(string code, string fieldName, int maxLength)
        {
            return new ErrorMessage
            {
                Code = code,
                Level = 1,
                StatusCode = 422,
                Description = string.Format(ApiErrorResource.FieldMaxLength, fieldName, maxLength)
            };
        }

        public ErrorMessage InvalidPassword()
        {
            return new ErrorMessage
            {
                Code = "1001",
                Level = 1,
                StatusCode = 401,
                Description = ApiErrorResource.InvalidPassword
            };
        }
    }
}
