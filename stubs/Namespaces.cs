// Stand-in declarations of the namespaces that the code imports but uses no member of.
namespace Oca.HostInterface.Interfaces { internal static class Namespace { } }
namespace Oca.Occ.Interfaces.Framework { internal static class Namespace { } }
namespace Oca.Occ.Interfaces.Management { internal static class Namespace { } }
namespace Oca.Occ.Proxies.Agents.AudioProcessing { internal static class Namespace { } }
namespace Oca.Occ.Proxies.Agents.Management { internal static class Namespace { } }
namespace OCAP.Toolkit.Common.Events { internal static class Namespace { } }
namespace OCAP.Toolkit.Common.Helpers { internal static class Namespace { } }
namespace OCAP.Toolkit.Common.Utils { internal static class Namespace { } }
namespace OcaHostInterfaceLibrary { internal static class Namespace { } }
namespace DalrenexHostInterfaceLibrary { internal static class Namespace { } }
