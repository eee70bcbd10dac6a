/*
 * Reads the recent command entries of one identity and appends new entries through the repository,
 * wrapping each answer in Result.
 */
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.BusinessLogic.Services
{
    /// <summary>
    /// Service over the command history kept per identity.
    /// </summary>
    public class LokiCommandHistoryService : ILokiCommandHistoryService
    {
        protected readonly ILokiCommandHistoryRepository _lokiCommandHistoryRepository;
        protected readonly IApiErrorResources _apiErrorResources;

        public LokiCommandHistoryService(ILokiCommandHistoryRepository lokiCommandHistoryRepository, IApiErrorResources apiErrorResources)
        {
            _lokiCommandHistoryRepository = lokiCommandHistoryRepository;
            _apiErrorResources = apiErrorResources;
        }

        public async Task<Result<List<UacLokiCommandHistory>>> GetHistoryForIdentityAsync(Guid IdentityId, int Results = 10)
        {
            // An empty identity id answers NotFound without a query. Any other id, even one with
            // no entries, gets a success holding whatever list the repository returns.
            if (IdentityId == default(Guid))
                return Result.Error<List<UacLokiCommandHistory>>(_apiErrorResources.NotFound());

            // Results is passed as the number of entries to fetch, 10 by default, and is not
            // range-checked here.
            return Result.Success(await _lokiCommandHistoryRepository.GetHistoryForIdentityAsync(IdentityId, Results));
        }

        public async Task<Result<UacLokiCommandHistory>> InsertNewEntry(UacLokiCommandHistory Entry)
        {
            // The repository assigns the id: an entry arriving with one is refused, and the id
            // InsertNewEntry returns is written back onto Entry.
            if (Entry.Id != default(Guid))
                return Result.Error<UacLokiCommandHistory>(_apiErrorResources.CannotSetId());

            Entry.Id = await _lokiCommandHistoryRepository.InsertNewEntry(Entry);
            return Result.Success(Entry);
        }
    }
}
