/*
 * A session for one identity, opened through one service key and optionally under a project. It
 * records the creation time, a required expiry in ValidTo and the client IP. Permissions granted
 * to the session live in UacSessionPermission rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

[Table(TableConsts.UacSession)]
public class UacSession
{
    [Key] public Guid Id { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ValidTo { get; set; }
    public Guid IdentityId { get; set; }
    public Guid ServiceKeyId { get; set; }
    public Guid?  ProjectId { get; set; }
    public string? Ip { get; set; }
    public UacIdentity Identity { get; set; }
    public UacServiceKey ServiceKey { get; set; }
    public UacTempProject? Project { get; set; }
    public ICollection<UacSessionPermission> AssignedPermissions { get; set; }
}
