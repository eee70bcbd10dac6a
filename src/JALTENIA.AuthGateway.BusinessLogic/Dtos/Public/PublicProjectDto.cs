/*
 * Public view of a project, with its name, optional domain and service keys, filled from
 * UacTempProject by the public mapper profile.
 */
using System.Collections.Generic;

namespace JALTENIA.AuthGateway.BusinessLogic.Dtos.Public
{
    public class PublicProjectDto
    {
        public string Name { get; set; }
        public string? Domain { get; set; }
        public List<PublicServiceKeyDto> ServiceKeys { get; set; }
    }
}
