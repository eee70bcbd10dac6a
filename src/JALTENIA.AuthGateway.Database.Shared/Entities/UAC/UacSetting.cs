using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

/// <summary>
/// Settings are looked up by their unique Key; Id is an int, not a Guid.
/// </summary>
[Table(TableConsts.UacSettings)]
[Index(nameof(Key), IsUnique = true)]
public class UacSetting
{
    [Key] public int Id { get; set; }
    [Required] [MaxLength(64)] public string Key { get; set; }
    [Required] [MaxLength(256)] public string Name { get; set; }
    [Required] [MaxLength(64)] public string Category { get; set; }

    /// <summary> make property accessible only to global admins </summary>
    public bool ReadOnly { get; set; }

    /// <summary>
    /// Typed as object, so how it is stored depends on model configuration or a converter.
    /// </summary>
    public object? Value { get; set; }
    public string? Editor { get; set; }

    /// <summary> for read-only users set the required additional permissions to see this setting </summary>
    public List<string> AdditionalPermissions { get; set; } = new List<string>();
}
