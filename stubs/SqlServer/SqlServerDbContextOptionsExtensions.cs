// Stand-in for Microsoft.EntityFrameworkCore.SqlServer (a SQL Server needs a host that cannot run
// here): the members the gateway calls, handing on to PostgreSQL through Npgsql.
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Microsoft.EntityFrameworkCore
{
    public static class SqlServerDbContextOptionsExtensions
    {
        /// <summary>
        /// Uses the PostgreSQL server that the connection string names.
        /// </summary>
        public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, string connectionString,
            Action<SqlServerDbContextOptionsBuilder>? sqlServerOptionsAction = null)
        {
            // SQL Server's datetimeoffset keeps any offset; this lets PostgreSQL take local times too.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            return optionsBuilder.UseNpgsql(connectionString,
                    npgsqlOptions => sqlServerOptionsAction?.Invoke(new SqlServerDbContextOptionsBuilder(npgsqlOptions)))
                .ReplaceService<Migrations.IMigrationsSqlGenerator, Migrations.SqlServerMigrationsSqlGenerator>();
        }
    }
}

namespace Microsoft.EntityFrameworkCore.Infrastructure
{
    public class SqlServerDbContextOptionsBuilder
    {
        private readonly Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.NpgsqlDbContextOptionsBuilder _npgsqlOptions;

        public SqlServerDbContextOptionsBuilder(Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.NpgsqlDbContextOptionsBuilder npgsqlOptions)
        {
            _npgsqlOptions = npgsqlOptions;
        }

        public SqlServerDbContextOptionsBuilder MigrationsAssembly(string? assemblyName)
        {
            _npgsqlOptions.MigrationsAssembly(assemblyName);
            return this;
        }
    }
}

namespace Microsoft.EntityFrameworkCore.Migrations
{
    /// <summary>
    /// Reads the two SQL Server details that migrations carry: an identity column
    /// ("SqlServer:Identity") becomes a PostgreSQL identity column, and a filter's [brackets]
    /// become "quotes".
    /// </summary>
    public class SqlServerMigrationsSqlGenerator : Npgsql.EntityFrameworkCore.PostgreSQL.Migrations.NpgsqlMigrationsSqlGenerator
    {
        public SqlServerMigrationsSqlGenerator(MigrationsSqlGeneratorDependencies dependencies,
            Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.Internal.INpgsqlSingletonOptions npgsqlSingletonOptions)
            : base(dependencies, npgsqlSingletonOptions)
        {
        }

        protected override void Generate(Operations.MigrationOperation operation, Metadata.IModel? model, MigrationCommandListBuilder builder)
        {
            var columns = operation switch
            {
                Operations.CreateTableOperation table => table.Columns.Cast<Operations.ColumnOperation>(),
                Operations.AddColumnOperation column => new[] { column },
                _ => Enumerable.Empty<Operations.ColumnOperation>()
            };
            foreach (var column in columns.Where(c => c["SqlServer:Identity"] != null))
            {
                column[Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.Internal.NpgsqlAnnotationNames.ValueGenerationStrategy] =
                    Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn;
            }

            if (operation is Operations.CreateIndexOperation index && index.Filter != null)
            {
                index.Filter = index.Filter.Replace('[', '"').Replace(']', '"');
            }

            base.Generate(operation, model, builder);
        }
    }
}

namespace Microsoft.EntityFrameworkCore.Diagnostics
{
    public static class SqlServerEventId
    {
        /// <summary>
        /// A warning PostgreSQL never raises (it has no MARS); ignoring it changes nothing.
        /// </summary>
        public static readonly Microsoft.Extensions.Logging.EventId SavepointsDisabledBecauseOfMARS =
            new(CoreEventId.ProviderBaseId + 9000, "SqlServer.SavepointsDisabledBecauseOfMARS");
    }
}
