using System;
using System.ComponentModel.DataAnnotations.Schema;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

/// <summary> Many to Many Mapping between Permissions and PermissionGroups </summary>
[Table(TableConsts.UacPermissionGroupPermission)]
public class UacPermissionGroupPermission
{
    /// <summary>
    /// No key attribute is shown here, so the composite key of both ids has to be configured in the
    /// model builder.
    /// </summary>
    public Guid PermissionId { get; set; }
    public Guid PermissionGroupId { get; set; }

    /// <summary> Navigation property to the Permission object </summary>
    public UacPermission Permission { get; set; }

    /// <summary> Navigation property to the PermissionGroup object </summary>
    public UacPermissionGroup PermissionGroup { get; set; }
}
