// Stand-in for the maker's JALTENIA.ConfigFileParser library (not available here): the one
// interface ConfigJsonService calls.
namespace JALTENIA.ConfigFileParser.Base
{
    /// <summary>
    /// Renders a template text, replacing each placeholder by a value computed from the objects
    /// handed in under their names.
    /// </summary>
    public interface IConfigTransformService
    {
        /// <summary>
        /// Throws FormatException for a broken placeholder and KeyNotFoundException for a name
        /// that the objects do not hold.
        /// </summary>
        string Transform(string template, IDictionary<string, object?> values);
    }
}
