// Namespaces that the parts import but that hold no public type: a namespace reaches other
// assemblies only through a type, so each holds an empty internal one.
namespace Maw.Common.Entities { internal static class NamespaceMarker { } }
namespace Maw.Domain.Core.Entities.Base { internal static class NamespaceMarker { } }
namespace Maw.Domain.Core.Helpers { internal static class NamespaceMarker { } }
namespace Maw.Domain.DesktopApp { internal static class NamespaceMarker { } }
namespace Maw.Services.Services.Implementation { internal static class NamespaceMarker { } }
namespace Maw.Domain.Core.ViewModels.AccountViewModels.UserModels { internal static class NamespaceMarker { } }
