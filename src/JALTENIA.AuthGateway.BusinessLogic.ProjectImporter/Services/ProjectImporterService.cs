/*
 * Imports a project document into the access-control store inside one database transaction. It
 * finds or creates the project by its name and a domain taken from the file name. It then makes
 * sure each listed permission exists, plus a project access permission. For every user not yet
 * present it creates an identity with a login and user record, and grants that identity its
 * permissions in the project. An unknown permission or any other exception rolls back and returns
 * an error Result; otherwise the transaction commits and success is returned.
 */
using JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Dtos;
using JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Services.Interface;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Database.Shared.Enumerations;
using JALTENIA.AuthGateway.PasswordHashing.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Services
{
  /// <summary>
  /// Carries a prepared ErrorMessage out of the user loop, so the catch in ImportProject can return
  /// it unchanged instead of the generic error.
  /// </summary>
  internal class ErrorException : Exception
  {
    public ErrorMessage ErrorMessage;

    public ErrorException(ErrorMessage message) 
    {
      this.ErrorMessage = message;
    }
  }

  internal class ProjectImporterService : IProjectImporterService
  {
    private readonly IProjectRepository _projectRepository;
    private readonly IPermissionRepository _permissionRepository;   
    private readonly IIdentityRepository _identityRepository;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IProjectImporterServiceResources _errorResources;

    public ProjectImporterService(IProjectRepository projectRepository, IPermissionRepository permissionRepository, IIdentityRepository identityRepository, IPasswordHasher passwordHasher, IProjectImporterServiceResources errorResources)
    {
      this._projectRepository = projectRepository;
      this._permissionRepository = permissionRepository;
      this._identityRepository = identityRepository;
      this._passwordHasher = passwordHasher;
      this._errorResources = errorResources;
    }

    public async Task<Result> ImportProject(ProjectJsonDto data, string filename)
    {
      // The transaction is opened on the project repository's DbContext. Each path either commits
      // at the end or rolls back in a catch, and the using disposes it.
      using var transaction = this._projectRepository.DbContext.Database.BeginTransaction();

      try
      {

        // Vytvoření projektu

        string domain = System.IO.Path.GetFileNameWithoutExtension(filename);

        // The domain is the file name without folder and extension, so "imports/crm.json" gives
        // "crm". The lookup then keeps only a project whose name and domain both match exactly.
        var projects = await this._projectRepository.GetProjectsAsync(data.Project.Name, domain, null);
        UacTempProject project = projects.FirstOrDefault(x => x.Name == data.Project.Name && x.Domain == domain);

        if (project == null)
        {
          // A new project gets a description naming its admin and one enabled service key made
          // from a random GUID. An existing project is reused as it is, with no new key.
          project = new UacTempProject()
          {
            Name = data.Project.Name,
            Domain = domain,
            Description = $"Admin: {data.Project.Admin}"
          };

          project.ServiceKeys = new List<UacServiceKey>()
          {
            new()
            {
              Project = project,
              Enabled = true,
              Note = $"Generováno (Import: {filename})",
              Key = Guid.NewGuid().ToString()
            }
          };

          await this._projectRepository.AddProjectAsync(project);
        }


        // Vytvoření práv        

        string projectNameWithoutSpaces = data.Project.Name.Replace(" ", "");
        // Spaces are dropped but other characters are kept, so the project name "My App" gives the
        // access key "PRJ.MyApp".
        string prjAccessPermissionKey = "PRJ." + projectNameWithoutSpaces;

        if(data.Rights == null)
        {
          data.Rights = new List<ProjectJsonDto.RightsSectionEntryDto>();
        }

        // The access permission is appended to the caller's DTO list, which changes the input in
        // place, so the loop below creates the permission when it is missing.
        data.Rights.Add(new ProjectJsonDto.RightsSectionEntryDto()
        {
          Name = prjAccessPermissionKey,
          Label = $"Přístup k projektu {data.Project.Name}"
        });

        foreach (var right in data.Rights)
        {
          // Permissions are looked up by key only. An existing one is left untouched, even when
          // its label differs.
          var permission = await this._permissionRepository.GetPermissionByKeyAsync(right.Name);
          if (permission == null)
          {
            await this._permissionRepository.AddPermissionAsync(new UacPermission()
            {
              Name = right.Name,
              DisplayName = right.Label,
              Note = $"Generováno (Import: {filename})"
            });
          }
        }


        // Uživatelé

        if (data.Users == null)
        {
          // A null users list becomes empty, so no identities are created.
          data.Users = new List<ProjectJsonDto.UserSectionEntryDto>();
        }

        foreach (var user in data.Users)
        {
          // Dodatkové uživatelské právo

          if (user.Rights == null)
          {
            user.Rights = new List<string>();
          }

          // Every user also receives the project access key in their own rights list.
          user.Rights.Add(prjAccessPermissionKey);

          // Vytvoření uživatele

          var identity = await this._identityRepository.GetIdentityByNameAsync(projectNameWithoutSpaces + "." + user.Name);

          // Identity names carry the space-free project name as a prefix, so user "alice" in "My
          // App" becomes "MyApp.alice". An identity is created only when none has that name, and
          // rights are granted only inside this branch.
          if (identity == null)
          {
            identity = new()
            {
              Name = projectNameWithoutSpaces + "." + user.Name,
              IsDeleted = false,
              IsSystem = false,
              LoginMappings = new List<UacIdentityLogin>(),
              UserMappings = new List<UacUserIdentity>()
            };

            // The login keeps the bare user name and is tied to the project through project.Id.
            identity.LoginMappings.Add(new UacIdentityLogin()
            {
              Identity = identity,
              Login = new UacLogin()
              {
                Name = user.Name,
                // A random password that is handed to no one, so the login cannot be guessed.
                PasswordHash = this._passwordHasher.HashPassword(Guid.NewGuid().ToString()),
                ProjectId = project.Id
              },
              ValidFrom = DateTimeOffset.Now
            });

            // The document supplies only a name, so it fills all three user name fields.
            identity.UserMappings.Add(new UacUserIdentity()
            {
              Identity = identity,
              User = new UacUser()
              {
                FirstName = user.Name,
                LastName = user.Name,
                DisplayName = user.Name
              },
              ValidFrom = DateTimeOffset.Now
            });

            // The returned Id is stored because the permission sets below use it as the acceptor.
            identity.Id = await this._identityRepository.AddIdentityAsync(identity);


            // Práva

            foreach(var right in user.Rights)
            {
              // Each key must exist by now, either from before or from the rights loop above. An
              // unknown key throws and ends the import through the rollback path.
              var permission = await this._permissionRepository.GetPermissionByKeyAsync(right);
              if (permission == null) 
              {
                throw new ErrorException(this._errorResources.PermissionNotFound(data.Project.Name, right));
              }

              // Grants the permission to the identity within this project, with the permission as
              // donor and the identity as acceptor.
              await this._permissionRepository.AddPermissionSetAsync(new UacPermissionSet() 
              {
                AcceptorId = identity.Id,
                AcceptorType = UacAcceptorType.Identity,
                DonorId = permission.Id,
                DonorType = UacDonorType.Permission,
                ProjectId = project.Id
              });
            }
          }
        }

        // The commit runs only after the project, permission and user steps have all finished
        // without an exception.
        transaction.Commit();

        return Result.Success();
      }
      catch(ErrorException ex)
      {
        transaction.Rollback();
        // Known failures, such as a missing permission, return their own message.
        return Result.Error(ex.ErrorMessage);
      }
      catch(Exception)
      {
        transaction.Rollback();
        // Any other exception becomes the generic error. The null-safe access keeps this path
        // working when data or its project section is null, using an empty name in that case.
        return Result.Error(this._errorResources.GenericError(data?.Project?.Name ?? ""));
      }
    }
  }
}
