/*
 * Supplies the single identity service error as a new ErrorMessage per call: code 1210, level 1,
 * status 422, with text from IdentityServiceResource.
 */
using JALTENIA.AuthGateway.BusinessLogic.Resources.Data;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;

namespace JALTENIA.AuthGateway.BusinessLogic.Resources
{
    public class IdentityServiceResources: IIdentityServiceResources
    {
        /// <summary>
        /// 1210 lies in the same 12xx range as several authentication codes but matches none of
        /// them.
        /// </summary>
        public ErrorMessage ResourcesOverlapping()
        {
            return new ErrorMessage()
            {
                Code = "1210",
                Level = 1,
                StatusCode = 422,
                Description = IdentityServiceResource.ResourceOverlapping
            };
        }
    }
}
