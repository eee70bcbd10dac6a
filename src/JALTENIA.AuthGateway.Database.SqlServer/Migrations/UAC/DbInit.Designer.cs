using JALTENIA.AuthGateway.Database.Shared.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JALTENIA.AuthGateway.Database.SqlServer.Migrations.UAC
{
    /// <inheritdoc />
    [DbContext(typeof(UacDbContext))]
    [Migration("20220612035026_DbInit")]
    public partial class DbInit : Migration
    {
    }
}
