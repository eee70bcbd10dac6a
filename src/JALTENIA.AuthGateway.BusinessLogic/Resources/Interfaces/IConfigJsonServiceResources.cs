/*
 * Declares the two error messages for config JSON templates: an empty template string and invalid
 * template syntax.
 */
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;

namespace JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces
{
    public interface IConfigJsonServiceResources
    {
        ErrorMessage EmptyTemplateString();
        ErrorMessage InvalidTemplateSyntax();
    }
}
