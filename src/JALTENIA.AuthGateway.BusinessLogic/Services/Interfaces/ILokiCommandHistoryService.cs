/*
 * Declares reading the command history of one identity, with a Results count that defaults to 10,
 * and inserting a new entry, which is handed back in the result.
 */
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using System.Threading.Tasks;

namespace JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces
{
    public interface ILokiCommandHistoryService
    {
        Task<Result<List<UacLokiCommandHistory>>> GetHistoryForIdentityAsync(Guid IdentityId, int Results = 10);
        Task<Result<UacLokiCommandHistory>> InsertNewEntry(UacLokiCommandHistory Entry);
    }
}
