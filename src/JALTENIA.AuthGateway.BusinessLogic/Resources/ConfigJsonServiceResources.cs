/*
 * Produces the two config template error messages, codes 1601 and 1602, both at level 1 with
 * status 422. Each call returns a new ErrorMessage whose text comes from
 * ConfigJsonServiceResource.
 */
using JALTENIA.AuthGateway.BusinessLogic.Resources.Data;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;


namespace JALTENIA.AuthGateway.BusinessLogic.Resources
{
    public class ConfigJsonServiceResources : IConfigJsonServiceResources
    {
        public ErrorMessage EmptyTemplateString()
        {
            return new ErrorMessage()
            {
                Code = "1601",
                Level = 1,
                StatusCode = 422,
                Description = ConfigJsonServiceResource.EmptyTemplateString
            };
        }

        /// <summary>
        /// Named for a template with bad syntax, as opposed to the empty-string case that 1601
        /// covers.
        /// </summary>
        public ErrorMessage InvalidTemplateSyntax()
        {
            return new ErrorMessage()
            {
                Code = "1602",
                Level = 1,
                StatusCode = 422,
                Description = ConfigJsonServiceResource.InvalidTemplateSyntax
            };
        }
    }
}
