/*
 * Holds one switch for seeding, which stays off unless configuration enables it.
 */
using JALTENIA.AuthGateway.Database.Configuration.Seed;

namespace JALTENIA.AuthGateway.Database.Configuration
{
    public class SeedConfiguration
    {
        public bool ApplySeed { get; set; } = false;
    }
}
