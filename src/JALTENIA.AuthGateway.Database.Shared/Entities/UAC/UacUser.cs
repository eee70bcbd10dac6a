/*
 * Personal details for a person, all stored as optional strings. A user reaches identities only
 * through UacUserIdentity mapping rows, so one user can hold several identities.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

[Table(TableConsts.UacUser)]
public class UacUser
{
    [Key] public Guid Id { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? DisplayName { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Email { get; set; }
    public ICollection<UacUserIdentity>? IdentityMappings { get; set; }
}
