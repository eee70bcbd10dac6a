// Stand-in for the maker's JALTENIA.ConfigFileParser library (not available here): evaluates
// "{{Name.Property.Property}}" placeholders against the objects handed in.
using System.Globalization;
using System.Text;
using JALTENIA.ConfigFileParser.Base;

namespace JALTENIA.ConfigFileParser.RuntimeEvaluator.API
{
    public class RuntimeEvaluator : IConfigTransformService
    {
        private const string Open = "{{";
        private const string Close = "}}";

        public string Transform(string template, IDictionary<string, object?> values)
        {
            var output = new StringBuilder();
            var position = 0;

            while (true)
            {
                var start = template.IndexOf(Open, position, StringComparison.Ordinal);
                if (start < 0)
                {
                    if (template.IndexOf(Close, position, StringComparison.Ordinal) >= 0)
                        throw new FormatException($"'{Close}' without '{Open}' after position {position}.");
                    output.Append(template, position, template.Length - position);
                    return output.ToString();
                }

                var end = template.IndexOf(Close, start + Open.Length, StringComparison.Ordinal);
                if (end < 0)
                    throw new FormatException($"Placeholder at position {start} is not closed.");

                var expression = template.Substring(start + Open.Length, end - start - Open.Length).Trim();
                if (expression.Length == 0 || expression.Contains(Open, StringComparison.Ordinal))
                    throw new FormatException($"Placeholder at position {start} is empty or broken.");

                output.Append(template, position, start - position);
                output.Append(Format(Evaluate(expression, values)));
                position = end + Close.Length;
            }
        }

        private static object? Evaluate(string expression, IDictionary<string, object?> values)
        {
            var parts = expression.Split('.');
            if (!values.TryGetValue(parts[0], out var current))
                throw new KeyNotFoundException($"Unknown name '{parts[0]}'.");

            foreach (var part in parts.Skip(1))
            {
                if (current == null)
                    return null;
                var property = current.GetType().GetProperty(part)
                               ?? throw new KeyNotFoundException($"'{current.GetType().Name}' has no '{part}'.");
                current = property.GetValue(current);
            }

            return current;
        }

        private static string Format(object? value)
        {
            return value switch
            {
                null => string.Empty,
                DateTimeOffset date => date.ToString("O", CultureInfo.InvariantCulture),
                bool flag => flag ? "true" : "false",
                _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
            };
        }
    }
}
