/*
 * Handles session-scoped operations: looking up, listing and deleting sessions, and reading or
 * editing the profile, photo and password of the identity behind a session. The profile, photo and
 * password methods share one path: load the session by id, then load its identity through
 * IdentityId, and return null rather than an error Result when either is missing. Callers must
 * therefore treat null as "session or identity not found". Profile data is versioned through user
 * identities with ValidFrom and ValidTo. The current one is read as of DateTimeOffset.Now, and an
 * update closes it before adding a new one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.BusinessLogic.Dtos;
using JALTENIA.AuthGateway.PasswordHashing.Enumerations;
using JALTENIA.AuthGateway.PasswordHashing.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Public;
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Authentication;

namespace JALTENIA.AuthGateway.BusinessLogic.Services
{
    public class SessionService : ISessionService
    {
        private readonly ISessionRepository _sessionRepository;
        private readonly IConfigJsonRepository _configJsonRepository;
        private readonly IApiErrorResources _apiErrorResources;
        private readonly IProjectRepository _projectRepository;
        private readonly IIdentityRepository _identityRepository;
        private readonly IPasswordHasher _passwordHasher;

        public SessionService(ISessionRepository sessionRepository, IApiErrorResources apiErrorResources, IConfigJsonRepository configJsonRepository, IProjectRepository projectRepository, IIdentityRepository identityRepository, IPasswordHasher passwordHasher)
        {
            _sessionRepository = sessionRepository;
            _apiErrorResources = apiErrorResources;
            _configJsonRepository = configJsonRepository;
            _projectRepository = projectRepository;
            _identityRepository = identityRepository;
            _passwordHasher = passwordHasher;
        }

        /// <summary>
        /// Deletes through a stub UacSession that carries only the Id. Success is returned whenever
        /// the repository call completes without throwing.
        /// </summary>
        public async Task<Result> DeleteSessionAsync(Guid id)
        {

            await _sessionRepository.DeleteSessionAsync(new UacSession()
            {
                Id = id
            });

            return Result.Success();

        }

        public async Task<Result<UacSession>> GetSessionAsync(Guid id)
        {

            // An empty Guid is answered with NotFound without a repository call.
            if (id == default)
            {
                return Result.Error<UacSession>(_apiErrorResources.NotFound());
            }

            var session = await _sessionRepository.GetSessionAsync(id);

            if (session == null)
            {
                return Result.Error<UacSession>(_apiErrorResources.NotFound());
            }

            return Result<UacSession>.Success(session);
        }

        /// <summary>
        /// The defaults return active sessions only, on the first page of 10. includes is forwarded
        /// to the repository unchanged.
        /// </summary>
        public async Task<Result<PagedList<UacSession>>> GetSessionsAsync(bool activeOnly = true, int page = 1, int pageSize = 10, string[]? includes = null)
        {

            var result = await _sessionRepository.GetSessionsAsync(activeOnly, page, pageSize, includes);

            return Result<PagedList<UacSession>>.Success(result);
        }

        /// <summary>
        /// Produces a project-config entry when the session has a project whose ConfigId is set,
        /// followed by one entry for each JSON template returned for the session's project id.
        /// </summary>
        public async Task<Result<List<DownloadableConfigFileEntry>>> GetAvailableResultsForSession(UacSession session)
        {
            var entries = new List<DownloadableConfigFileEntry>();
            if (session.ProjectId != null)
            {
                var project = await _projectRepository.GetProjectAsync(session.ProjectId.Value);
                if (project.ConfigId != null)
                {
                    // The entry carries the project's own Id, not its ConfigId, and a fixed
                    // display label as FileName.
                    entries.Add(new DownloadableConfigFileEntry
                    {
                        EntryType = DownloadableConfigFileType.ProjectConfig,
                        FileGuid = project.Id,
                        FileName = "Konfigurace projektu"

                    });
                }
            }
            // This runs even when ProjectId is null, so the repository decides which templates
            // match a null project.
            var templates = await _configJsonRepository.GetTemplatesByProjectAsync(session.ProjectId);
            foreach (var template in templates)
            {
                entries.Add(new DownloadableConfigFileEntry { EntryType = DownloadableConfigFileType.JsonTemplate, FileGuid = template.Id, FileName = template.Filename });
            }


            return Result<List<DownloadableConfigFileEntry>>.Success(entries);
        }

        /// <summary>
        /// Returns null when the session is missing, when the identity is missing, or when the
        /// identity has no photo. The caller cannot tell these cases apart.
        /// </summary>
        public async Task<byte[]?> GetPhotoForSessionIdAsync(Guid sessionId)
        {
            var session = await _sessionRepository.GetSessionAsync(sessionId);
            if (session == null)
            {
                return null;
            }

            var identity = await _identityRepository.GetIdentityAsync(session.IdentityId);

            if (identity == null)
            {
                return null;
            }

            return identity.Photography;
        }

        /// <summary>
        /// Photography always comes from the identity. The name and contact fields keep their
        /// defaults when no user is passed.
        /// </summary>
        private UacSelfEditDto BuildProfileDto(UacIdentity identity, UacUser? user)
        {
            var dto = new UacSelfEditDto();
            dto.Photography = identity.Photography;

            if (user != null)
            {
                dto.FirstName = user.FirstName;
                dto.LastName = user.LastName;
                dto.DisplayName = user.DisplayName;
                dto.Email = user.Email;
                dto.PhoneNumber = user.PhoneNumber;
            }

            return dto;
        }
        public async Task<Result<UacSelfEditDto>?> GetPublicDataForEditAsync(Guid sessionId)
        {
            var session = await _sessionRepository.GetSessionAsync(sessionId);
            if (session == null)
            {
                return null;
            }


            var identity = await _identityRepository.GetIdentityAsync(session.IdentityId);

            if (identity == null)
            {
                return null;
            }

            // Reads the first page of up to 10 user identities valid now, with the User navigation
            // included. Only the first entry is used, and TotalCount > 0 decides whether there is
            // one.
            var userIdentity = await _identityRepository.GetUserIdentitiesAsync(identity.Id, DateTimeOffset.Now, 1, 10, ["User"]);


            return Result.Success(BuildProfileDto(identity, userIdentity.TotalCount > 0 ? userIdentity.Data[0].User : null));

        }

        public async Task<Result<UacSelfEditDto>?> UpdatePublicDataforEditAsync(Guid sessionId, UacSelfEditDto dto)
        {
            var session = await _sessionRepository.GetSessionAsync(sessionId);
            if (session == null)
            {
                return null;
            }


            var identity = await _identityRepository.GetIdentityAsync(session.IdentityId);

            if (identity == null)
            {
                return null;
            }

            // No includes are requested here, because only the link entry itself is modified.
            var userIdentity = await _identityRepository.GetUserIdentitiesAsync(identity.Id, DateTimeOffset.Now, 1, 10);
            //preprename uplne nove
            if (userIdentity.TotalCount > 0)
            {
                var existing = userIdentity.Data[0];
                // Setting ValidTo one second in the past closes the current entry before the new
                // one starts. For example, at 12:00:00 it gets ValidTo 11:59:59, and the new entry
                // gets ValidFrom 12:00:00.
                existing.ValidTo = DateTimeOffset.Now.AddSeconds(-1);
                await _identityRepository.UpdateUserIdentityAsync(existing);
            }

            // Each update creates a new UacUser linked by a new UacUserIdentity instead of editing
            // the existing user. dto.Photography is not copied here.
            var newEntry = new UacUserIdentity
            {
                IdentityId = identity.Id,
                ValidFrom = DateTime.Now,
                User = new UacUser
                {
                    FirstName = dto.FirstName,
                    LastName = dto.LastName,
                    DisplayName = dto.DisplayName,
                    Email = dto.Email,
                    PhoneNumber = dto.PhoneNumber,
                },
            };

            await _identityRepository.AddUserIdentityAsync(newEntry);
            // The returned DTO is built from the values just saved, not read back from the
            // repository.
            return Result.Success(BuildProfileDto(identity, newEntry.User));

        }

        public async Task<Result<byte[]>?> UpdatePhoto(Guid sessionId, byte[] photo)
        {
            var session = await _sessionRepository.GetSessionAsync(sessionId);
            if (session == null)
            {
                return null;
            }

            var identity = await _identityRepository.GetIdentityAsync(session.IdentityId);

            if (identity == null)
            {
                return null;
            }
            // The stored photo is replaced with exactly the bytes the caller sent, and the same
            // array is returned.
            identity.Photography = photo;
            await _identityRepository.UpdateIdentityAsync(identity);

            return Result.Success(photo);
        }

        public async Task<Result?> ChangePassword(Guid sessionId, UacPasswordChangeRequestDto request)
        {
            var session = await _sessionRepository.GetSessionAsync(sessionId);
            if (session == null)
            {
                return null;
            }

            var identity = await _identityRepository.GetIdentityAsync(session.IdentityId);

            if (identity == null)
            {
                return null;
            }
            // Only the first login valid now is checked and changed. The Login navigation is
            // included so that PasswordHash is loaded.
            var identityLogins = await _identityRepository.GetIdentityLoginsAsync(identity.Id, DateTimeOffset.Now, 1, 10, ["Login"]);

            if (identityLogins.TotalCount > 0)
            {
                var login = identityLogins.Data[0].Login;
                // Only a Failed verification of the old password blocks the change. Any other
                // result lets the new password be stored.
                if (_passwordHasher.VerifyHashedPassword(login.PasswordHash, request.OldPassword) ==
                    PasswordVerificationResult.Failed)
                {
                    return Result.Error(_apiErrorResources.InvalidPassword());
                }

                // The new password is hashed and saved with no further checks on its content here.
                login.PasswordHash = _passwordHasher.HashPassword(request.NewPassword);
                await _identityRepository.UpdateLoginAsync(login);
                return Result.Success();
            }

            // Having no current login also yields null, the same as a missing session or identity.
            return null;
        }

        /// <summary>
        /// Returns the repository's task directly without awaiting it.
        /// </summary>
        public Task<int> GetNumberOfActiveSessionsAsync()
        {
            return _sessionRepository.GetNumberOfActiveSessionsAsync();
        }
    }
}
