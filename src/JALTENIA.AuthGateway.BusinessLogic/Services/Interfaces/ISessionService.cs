/*
 * Declares session administration and self-service actions keyed by session id. These cover
 * listing and deleting sessions, the config files downloadable for a session, profile data and
 * photo editing, password change, and a count of active sessions.
 */
using JALTENIA.AuthGateway.BusinessLogic.Dtos;
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Authentication;
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Public;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces
{
    public interface ISessionService
    {
        /// <summary>
        /// activeOnly defaults to true, so callers must pass false to list inactive sessions as
        /// well.
        /// </summary>
        Task<Result<PagedList<UacSession>>> GetSessionsAsync(bool activeOnly = true, int page = 1, int pageSize = 10, string[] includes = null);
        Task<Result<UacSession>> GetSessionAsync(Guid id);
        Task<Result> DeleteSessionAsync(Guid id);
        Task<Result<List<DownloadableConfigFileEntry>>> GetAvailableResultsForSession(UacSession session);
        /// <summary>
        /// Returns raw bytes without a Result wrapper, unlike UpdatePhoto, which wraps its bytes in
        /// a Result.
        /// </summary>
        Task<byte[]> GetPhotoForSessionIdAsync(Guid sessionId);
        Task<Result<UacSelfEditDto>> GetPublicDataForEditAsync(Guid sessionId);
        Task<Result<UacSelfEditDto>> UpdatePublicDataforEditAsync(Guid sessionId, UacSelfEditDto dto);
        Task<Result<byte[]>> UpdatePhoto(Guid sessionId, byte[] photo);
        Task<Result> ChangePassword(Guid sessionId, UacPasswordChangeRequestDto request);
        Task<int> GetNumberOfActiveSessionsAsync();
    }
}
