/*
 * Produces the authentication error messages. Each method returns a new ErrorMessage holding a
 * four-digit string code, level 1, an HTTP status code and description text read from
 * AuthenticationServiceResource. Because every call builds a fresh object, a caller can change the
 * message it gets without affecting other callers. The first two digits of each code group related
 * failures into 11xx, 12xx and 13xx, and the status is 400, 401 or 422 depending on the case.
 */
using JALTENIA.AuthGateway.BusinessLogic.Resources.Data;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;

namespace JALTENIA.AuthGateway.BusinessLogic.Resources
{
    public class AuthenticationServiceResources: IAuthenticationServiceResources
    {
        /// <summary>
        /// 1101 opens the 11xx group. It answers 422 Unprocessable Entity, unlike 1102 to 1104,
        /// which use 400.
        /// </summary>
        public ErrorMessage CannotDeremineIdentity()
        {
            return new ErrorMessage()
            {
                Code = "1101",
                Level = 1,
                StatusCode = 422,
                Description = AuthenticationServiceResource.CannotDetermineIdentity
            };
        }

        /// <summary>
        /// Belongs to the 12xx group, along with InvalidServiceKey, InvalidUsernameOrPassword and
        /// the session and lockout messages.
        /// </summary>
        public ErrorMessage DisabledServiceKey()
        {
            return new ErrorMessage()
            {
                Code = "1201",
                Level = 1,
                StatusCode = 422,
                Description = AuthenticationServiceResource.DisabledServiceKey
            };
        }

        /// <summary>
        /// The 13xx group holds only this message and InvalidProject, and both use status 422.
        /// </summary>
        public ErrorMessage EmptyUsernameOrPassword()
        {
            return new ErrorMessage()
            {
                Code = "1301",
                Level = 1,
                StatusCode = 422,
                Description = AuthenticationServiceResource.EmptyUsernameOrPassword
            };
        }

        /// <summary>
        /// 1102, 1103 and 1104 are the only 11xx codes that answer 400 Bad Request.
        /// </summary>
        public ErrorMessage ExternalProviderNotFound()
        {
            return new ErrorMessage()
            {
                Code = "1102",
                Level = 1,
                StatusCode = 400,
                Description = AuthenticationServiceResource.ExternalProviderNotFound
            };
        }

        public ErrorMessage FailedToFetchDiscoveryDocument()
        {
            return new ErrorMessage()
            {
                Code = "1103",
                Level = 1,
                StatusCode = 400,
                Description = AuthenticationServiceResource.FailedToFetchDiscoveryDocument
            };
        }

        public ErrorMessage InvalidExternalRequest()
        {
            return new ErrorMessage()
            {
                Code = "1104",
                Level = 1,
                StatusCode = 400,
                Description = AuthenticationServiceResource.InvalidExternalRequest
            };
        }

        /// <summary>
        /// 1105 returns to status 422 within the 11xx group.
        /// </summary>
        public ErrorMessage InvalidIdentityMapping()
        {
            return new ErrorMessage()
            {
                Code = "1105",
                Level = 1,
                StatusCode = 422,
                Description = AuthenticationServiceResource.InvalidIdentityMappnig
            };
        }

        public ErrorMessage InvalidProject()
        {
            return new ErrorMessage()
            {
                Code = "1302",
                Level = 1,
                StatusCode = 422,
                Description = AuthenticationServiceResource.InvalidProject
            };
        }

        public ErrorMessage InvalidServiceKey()
        {
            return new ErrorMessage()
            {
                Code = "1202",
                Level = 1,
                StatusCode = 422,
                Description = AuthenticationServiceResource.InvalidServiceKey
            };
        }

        /// <summary>
        /// No method here returns 1204, so the 12xx codes jump from 1203 to 1205.
        /// </summary>
        public ErrorMessage InvalidUsernameOrPassword()
        {
            return new ErrorMessage()
            {
                Code = "1203",
                Level = 1,
                StatusCode = 422,
                Description = AuthenticationServiceResource.InvalidUsernameOrPassword
            };
        }

        /// <summary>
        /// LoginNotEnabled, NotSignedIn and SessionExpired are the only messages in this class that
        /// answer 401 Unauthorized.
        /// </summary>
        public ErrorMessage LoginNotEnabled()
        {
            return new ErrorMessage()
            {
                Code = "1205",
                Level = 1,
                StatusCode = 401,
                Description = AuthenticationServiceResource.LoginNotEnabled
            };
        }

        public ErrorMessage NotSignedIn()
        {
            return new ErrorMessage()
            {
                Code = "1206",
                Level = 1,
                StatusCode = 401,
                Description = AuthenticationServiceResource.NotSignedIn
            };
        }

        public ErrorMessage SessionExpired()
        {
            return new ErrorMessage()
            {
                Code = "1207",
                Level = 1,
                StatusCode = 401,
                Description = AuthenticationServiceResource.SessionExpired
            };
        }

        /// <summary>
        /// Answers 400 even though it sits in the 12xx group next to the three 401 messages.
        /// </summary>
        public ErrorMessage UserLockedOut()
        {
            return new ErrorMessage()
            {
                Code = "1208",
                Level = 1,
                StatusCode = 400,
                Description = AuthenticationServiceResource.UserLockedOut
            };
        }
    }
}
