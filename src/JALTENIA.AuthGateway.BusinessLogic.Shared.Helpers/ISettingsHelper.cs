/*
 * Reads one named setting asynchronously as a requested type, or default.
 */
namespace JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;

public interface ISettingsHelper
{
    Task<T?> GetAs<T>(string key);
}
