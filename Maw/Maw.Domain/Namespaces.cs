// Namespaces that the parts import but that hold no type of their own.
namespace Maw.Common.Entities { }
namespace Maw.Domain.Core.Entities.Base { }
namespace Maw.Domain.Core.Helpers { }
namespace Maw.Domain.DesktopApp { }
namespace Maw.Services.Services.Implementation { }
namespace Maw.Domain.Core.ViewModels.UserViewModels { }
namespace Maw.Domain.Core.ViewModels.AccountViewModels.UserModels { }
