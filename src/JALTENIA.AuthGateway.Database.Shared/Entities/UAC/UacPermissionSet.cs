using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using JALTENIA.AuthGateway.Database.Shared.Enumerations;
using Microsoft.EntityFrameworkCore;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

/// <summary>
/// <para> The permission attorney is specified by setting </para><see cref="AcceptorId"/> and <see cref="AcceptorType"/>
/// <para> The permission donor is specified by setting </para><see cref="DonorId"/> and <see cref="DonorType"/>
/// 
/// <para>
/// When setting the Permission of the attorney be sure to always use the Id and not the Name as this would create
/// Issues when the Name changes!
/// </para>
/// 
/// </summary>
[Table(TableConsts.UacPermissionSet)]
[Index(nameof(DonorId), nameof(AcceptorId), nameof(ProjectId), IsUnique = true)]
public class UacPermissionSet
{
    /// <summary>
    /// Unique per donor, acceptor and project, so a pair can hold at most one set in each project.
    /// </summary>
    [Key] public Guid Id { get; set; }
    /// <summary>
    /// Donor and acceptor ids are plain Guids without navigation; their type fields tell which
    /// table each id points to.
    /// </summary>
    public Guid DonorId { get; set; }
    public Guid AcceptorId { get; set; }
    public UacDonorType DonorType { get; set; }
    public UacAcceptorType AcceptorType { get; set; }
    public Guid? ProjectId { get; set; }
    public UacTempProject? Project { get; set; }
}
