using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC;


/// <summary> UAC security permission groups </summary>
[Table(TableConsts.UacPermissionGroup)]
[Index(nameof(Name), IsUnique = true)]
public class UacPermissionGroup
{
    /// <summary >Unique identifier </summary>
    [Key]
    public Guid Id { get; set; }

    /// <summary>name of the permission group</summary>
    [Required, MaxLength(16)]
    public string Name { get; set; }

    /// <summary>a note about the permission group</summary>
    [MaxLength(256)]
    public string Note { get; set; }

    /// <summary>the display name of the permission group</summary>
    [MaxLength(16)]
    public string DisplayName { get; set; }

    /// <summary> Permissions in this group </summary>
    public ICollection<UacPermissionGroupPermission> Permissions { get; set; }
}
