// Namespaces that files name in a using directive without using anything from them.

namespace AldeLix.Utilities { }
namespace AldeLix.ETC.Helpers { }
namespace AldeLix.DraroLio.MAWProcessManager { }
namespace AldeLix.DraroLio.ShareProcess { }
namespace AldeLix.DraroLio.Error_handling { }
namespace AldeLix.Walls.WinApi.Interfaces { }
namespace AldeLix.Walls.Services.RegistryServices { }
