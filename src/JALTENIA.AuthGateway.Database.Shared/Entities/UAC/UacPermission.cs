/*
 * Permission entity with a unique name of up to 32 characters and an optional note and display
 * name. It is linked to permission groups and sessions through the join entities
 * UacPermissionGroupPermission and UacSessionPermission.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

/// <summary> UAC security permissions </summary>
[Table(TableConsts.UacPermission)]
[Index(nameof(Name), IsUnique = true)]
public class UacPermission
{
    /// <summary>Unique identifier</summary>
    [Key]
    public Guid Id { get; set; }

    /// <summary>Name of the permission</summary>
    [Required, MaxLength(32)]
    public string Name { get; set; }

    /// <summary>Permission note</summary>
    [MaxLength(256)]
    public string Note { get; set; }

    [MaxLength(64)]
    public string DisplayName { get; set; }

    /// <summary>
    /// Neither collection has an initializer, so both stay null unless they are loaded or assigned.
    /// </summary>
    public ICollection<UacPermissionGroupPermission> PermissionGroups { get; set; }
    public ICollection<UacSessionPermission> Sessions { get; set; }
}
