/*
 * Records one command string run by an identity, with the time it ran. IdentityId is the foreign
 * key behind the Identity navigation.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

[Table(TableConsts.UacLokiCommandHistory)]
public class UacLokiCommandHistory
{
    [Key] public Guid Id { get; set; }
    public Guid IdentityId { get; set; }
    public string Command { get; set; }
    public DateTimeOffset ExecutedAt { get; set; }

    public UacIdentity Identity { get; set; }
}
