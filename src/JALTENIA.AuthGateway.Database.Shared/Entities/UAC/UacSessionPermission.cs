/*
 * Join row linking one permission to one session through PermissionId and SessionId. Each ID pairs
 * with the navigation of the same name.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

[Table(TableConsts.UacSessionPermissionSet)]
public class UacSessionPermission
{
    public Guid PermissionId { get; set; }
    public Guid SessionId { get; set; }


    public UacPermission Permission { get; set; }
    public UacSession Session { get; set; }
}
