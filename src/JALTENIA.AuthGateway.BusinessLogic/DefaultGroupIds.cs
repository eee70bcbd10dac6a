/*
 * Holds the five default group ids as compile-time string constants, so every caller uses the same
 * spelling of each id.
 */
namespace JALTENIA.AuthGateway.BusinessLogic
{
    public static class DefaultGroupIds
    {
        public const string General   = "def_general";
        public const string Anonymous = "def_anonymous";
        public const string User      = "def_user";
        public const string External  = "def_userex";
        public const string Root      = "def_root";
    }
}
