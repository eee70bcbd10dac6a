/*
 * Declares data access for sessions: a paged list that by default holds only active sessions,
 * lookup, add, update and delete. It also returns a count of active sessions.
 */
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.Database.Repositories.Interfaces
{
    public interface ISessionRepository : IBaseRepository
    {
        Task<PagedList<UacSession>> GetSessionsAsync(bool activeOnly = true, int page = 1, int pageSize = 10, string[] includes = null);
        Task<UacSession> GetSessionAsync(Guid sessionId);
        Task<Guid> AddSessionAsync(UacSession session);
        Task<int> UpdateSessonAsync(UacSession session);
        Task<int> DeleteSessionAsync(UacSession session);
        Task<int> GetNumberOfActiveSessionsAsync();
    }
}
