using AutoMapper;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.ViewModels.LauncherViewModels;

namespace Gateway.MappingProfiles
{
    /// <summary>The AutoMapper maps from entities to the view models the controllers return.</summary>
    public class EntityToViewModelMappingProfile : Profile
    {
        public EntityToViewModelMappingProfile()
        {
            CreateMap<Launcher, LocalLauncherViewModel>();
        }
    }
}
