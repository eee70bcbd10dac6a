/*
 * Shape of an imported project document: a project section with a name and admin, a list of rights
 * with key and label, and users who each list the right keys they receive.
 */
using System.Collections.Generic;

namespace JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Dtos
{
  public class ProjectJsonDto
  {
    public ProjectSectionDto Project { get; set; }

    public List<RightsSectionEntryDto> Rights { get; set; }

    public List<UserSectionEntryDto> Users { get; set; }

    public class ProjectSectionDto 
    {
      public string Name { get; set; }
      public string Admin { get; set; }
    }

    public class RightsSectionEntryDto
    {
      public string Name { get; set; }
      public string Label { get; set; }
    }

    public class UserSectionEntryDto
    {
      public string Name { get; set; }
      public List<string> Rights { get; set; }
    }
  }
}
