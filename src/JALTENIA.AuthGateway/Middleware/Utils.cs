using System.Runtime.CompilerServices;

namespace JALTENIA.AuthGateway.Middleware
{
    public static class Utils
    {
        /// <summary>
        /// Writes the exception with the place it was caught at to the error output.
        /// </summary>
        public static void LogException(this Exception exception, [CallerFilePath] string? file = null, [CallerMemberName] string? method = null, [CallerLineNumber] int line = 0)
        {
            Console.Error.WriteLine($"[{DateTimeOffset.Now:O}] {file} {method}:{line} {exception}");
        }
    }
}
