/*
 * Pairs a session entity with its public mapped form for token verification replies; only the
 * public Session is serialized, because SessionInternal is marked JsonIgnore.
 */
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Public;
using JALTENIA.AuthGateway.BusinessLogic.Mappers;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using Newtonsoft.Json;

namespace JALTENIA.AuthGateway.BusinessLogic.Dtos.Authentication
{
    public class VerifyTokenResponseDto
    {
        public PublicSessionDto Session { get; set; }
        [JsonIgnore]
        public UacSession SessionInternal { get; set; }

        /// <summary>
        /// Allows the JSON serializer to deserialize the type. SessionInternal then stays null.
        /// </summary>
        public VerifyTokenResponseDto() { }

        public VerifyTokenResponseDto(UacSession session)
        {
            SessionInternal = session;
            // AutoMapper fills the DTO by matching property names, using the UacSession map in
            // PublicApiMapperProfile.
            Session = session.ToPublicApiModel<PublicSessionDto>();
            
        }
    }
}
