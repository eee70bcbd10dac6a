/*
 * Reads external identity providers and logins, and creates and updates external login requests,
 * saving writes through AutoSaveChangesAsync. These queries do not use AsNoTracking, so an entity
 * they return stays tracked and can be changed and then saved with UpdateExternalLoginRequestAsync
 * or SaveAllChangesAsync.
 */
using JALTENIA.AuthGateway.Database.Extensions.Extensions;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC.External;
using JALTENIA.AuthGateway.Database.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace JALTENIA.AuthGateway.Database.Repositories
{
    public class ExternalProviderRepository<TDbContext> : BaseRepository<TDbContext>, IExternalProviderRepository
        where TDbContext : DbContext, IUacDbContext
    {
        public ExternalProviderRepository(TDbContext dbContext) : base(dbContext)
        {
        }

        public async Task<Guid> CreateExternalLoginRequestAsync(UacExternalLoginRequest request)
        {
            await DbContext.ExternalLoginRequests.AddAsync(request);
            await AutoSaveChangesAsync();
            return request.Id;
        }

        public Task<UacExternalLogin?> GetExternalLoginBySubAsync(Guid providerId, string sub)
        {
            // A login is found by the pair of provider and sub; no match gives null, and more than
            // one match throws.
            return DbContext.ExternalLogins.SingleOrDefaultAsync(x => x.Sub == sub && x.ProviderId == providerId);
        }

        public Task<UacExternalLoginRequest?> GetExternalLoginRequestAsync(Guid id, string[]? include = null)
        {
            return DbContext.ExternalLoginRequests
                .Where(x => x.Id == id)
                .IncludeMany(include)
                .SingleOrDefaultAsync();
        }

        public Task<UacExternalProvider?> GetExternalProviderByKeyAsync(string key)
        {
            // More than one provider with the same key makes SingleOrDefaultAsync throw.
            return DbContext.ExternalProviders.SingleOrDefaultAsync(x => x.Key == key);
        }

        public Task<List<UacExternalProvider>> GetExternalProvidersAsync()
        {
            return DbContext.ExternalProviders.ToListAsync();
        }

        public async Task<int> UpdateExternalLoginRequestAsync(UacExternalLoginRequest request)
        {
            // Update marks the request as modified, so all its columns are written even if only
            // one changed.
            DbContext.Update(request);
            return await AutoSaveChangesAsync();
        }
    }
}
