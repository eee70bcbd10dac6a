/*
 * Builds a single AutoMapper mapper, once, from a profile that maps UAC entities to their public
 * DTOs and back, and exposes it through a generic extension method on any object. The static
 * constructor runs on first use, so a faulty map only shows up then, wrapped in a type
 * initialization exception.
 */
using AutoMapper;
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Public;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC.External;

namespace JALTENIA.AuthGateway.BusinessLogic.Mappers
{
    public class PublicApiMapperProfile : Profile
    {
        public PublicApiMapperProfile()
        {
            CreateMap<UacSession, PublicSessionDto>().ReverseMap();
            CreateMap<UacTempProject, PublicProjectDto>().ReverseMap();
            CreateMap<UacServiceKey, PublicServiceKeyDto>().ReverseMap();
            CreateMap<UacExternalProvider, PublicExternalProviderDto>().ReverseMap();
        }
    }

    public static class PublicApiMappers
    {
        internal static IMapper Mapper { get; }

        static PublicApiMappers()
        {
            var config = new MapperConfiguration(cfg =>
            {
                cfg.AddProfile<PublicApiMapperProfile>();
            });

            Mapper = config.CreateMapper();
        }

        /// <summary>
        /// T fixes the target type, while the source's runtime type selects the map. A pair with no
        /// map throws at run time.
        /// </summary>
        public static T ToPublicApiModel<T>(this object source)
        {
            return Mapper.Map<T>(source);
        }
    }
}
