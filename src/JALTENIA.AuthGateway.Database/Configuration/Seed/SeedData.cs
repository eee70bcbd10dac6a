using JALTENIA.AuthGateway.Database.Shared.Entities.UAC.External;

namespace JALTENIA.AuthGateway.Database.Configuration.Seed
{
    /// <summary>
    /// Root of the seed input. Every list starts empty, so a section missing from the bound
    /// configuration gives an empty list, not null.
    /// </summary>
    public class SeedData
    {
        public List<SeedProject> Projects { get; set; } = [];
        public List<SeedUser> Users { get; set; } = [];
        public List<SeedServiceKey> ServiceKeys { get; set; } = [];
        public List<SeedPermission> Permissions { get; set; } = [];
        public List<SeedSetting> Settings { get; set; } = [];
        public List<UacExternalProvider> ExternalProviders { get; set; } = [];
        public List<SeeedPermissionGroup> PermissionGroups { get; set; } = [];
    }

    /// <summary>
    /// Permissions holds permission keys by name. AssignAllPermissions is a separate flag from that
    /// list.
    /// </summary>
    public class SeeedPermissionGroup
    {
        public string Name { get; set; }
        public string Note { get; set; }
        public string DisplayName { get; set; }
        public List<string> Permissions { get; set; } = [];
        public bool AssignAllPermissions { get; set; }
    }

    public class SeedSetting
    {
        /// <summary>
        /// The key that is used to identify the setting.
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// A name used for display purposes.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The category determines where this setting is managed from.
        /// </summary>
        public string Category { get; set; }
        /// <summary>
        /// If set to true, it is not possible to update the setting from the api.
        /// </summary>
        public bool ReadOnly { get; set; } = false;
        /// <summary>
        /// The string value stored.
        /// </summary>
        public string StringValue { get; set; }
        /// <summary>
        /// The number value stored.
        /// </summary>
        public int? NumberValue { get; set; }
        /// <summary>
        /// The value can also store json data and is then deserialized.
        /// </summary>
        public object ObjectValue { get; set; }
        /// <summary>
        /// The boolean value stored.
        /// </summary>
        public bool? BooleanValue { get; set; }
        /// <summary>
        /// A editor to be used. Controls how the frontend displays the setting for editing.
        /// </summary>
        public string Editor { get; set; }
        /// <summary>
        /// Optional permissions to be added.
        /// </summary>
        public List<string> AdditionalPermissions { get; set; } = [];

        /// <summary>
        /// The order decides which value wins when more than one is set: boolean, then object, then
        /// number, then string. With both BooleanValue = false and NumberValue = 5 it returns
        /// false.
        /// </summary>
        public object GetValue()
        {
            if (BooleanValue.HasValue) return BooleanValue.Value;
            // Any non-null object counts, including an empty JSON object.
            if (ObjectValue != default) return ObjectValue;
            if (NumberValue.HasValue) return NumberValue.Value;
            // An empty string counts as unset, so a setting with only StringValue = "" throws.
            if (!string.IsNullOrEmpty(StringValue)) return StringValue;
            // The message string lands in the paramName argument of this overload, not in Message.
            throw new ArgumentOutOfRangeException("No value has been set for this setting", innerException: null);
        }
    }

    public class SeedProject
    {
        /// <summary>
        /// A name used for displaying purposes.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The domain to be seeded.
        /// </summary>
        public string Domain { get; set; }
        /// <summary>
        /// Description on this project to be verbosed.
        /// </summary>
        public string Description { get; set; }
    }

    public class SeedUser
    {
        /// <summary>
        /// The username of the login and identity.
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// The password to be used for the login associated with the identity.
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// The firstname of this identity.
        /// </summary>
        public string FirstName { get; set; }
        /// <summary>
        /// The lastname of this identity.
        /// </summary>
        public string LastName { get; set; }
        /// <summary>
        /// The project name of this identity.
        /// </summary>
        public string ProjectName { get; set; }
        /// <summary>
        /// If set to true, the password of this user will be changed at next startup. Even if the password has not changed. It will also not count towards the password history.
        /// </summary>
        public bool ForceResetPasswordOnSeed { get; set; } = false;
        /// <summary>
        /// Create dev permission sets for this identity.
        /// </summary>
        public bool GiveAllPermissions { get; set; } = false;
        /// <summary>
        /// Mark this identity as system identity.
        /// </summary>
        public bool IsSystem { get; set; } = false;
        /// <summary>
        /// Mark this identity as anonymous identity.
        /// </summary>
        public bool IsAnonymous { get; set; } = false;
    }

    public class SeedServiceKey
    {
        /// <summary>
        /// The actual value of the service key.
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// A alias for display purposes
        /// </summary>
        public string Alias { get; set; }
        /// <summary>
        /// The project name of this service key.
        /// </summary>
        public string ProjectName { get; set; }
        /// <summary>
        /// Weteher or not this service key should be enabled.
        /// </summary>
        public bool Enabled { get; set; } = false;
        /// <summary>
        /// Add the permissions which should be assigned to this service key.
        /// </summary>
        public List<string> Permissions { get; set; }
        public List<string> PermissionGroups { get; set; }
    }

    public class SeedPermission
    {

        /// <summary>
        /// The permission key/slug used to identify the permission.
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// The optional human readabel name of the permission (mainly used for logging purposes)
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// A optional description of the permission.
        /// </summary>
        public string Description { get; set; }
    }
}
