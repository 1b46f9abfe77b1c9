// The program imports these data service namespaces without using a type of them; a namespace only
// exists in the assembly's metadata through a type, so each holds an empty marker.

namespace GalsavanData.DataService.ClientService { internal static class NamespaceMarker { } }
namespace GalsavanData.DataService.Entities.Internal { internal static class NamespaceMarker { } }
namespace GalsavanData.DataService.Results { internal static class NamespaceMarker { } }
namespace GalsavanData.DataService.TypeDictionaries { internal static class NamespaceMarker { } }
namespace GalsavanData.DataService.WebServices.DSD.FZSD0100 { internal static class NamespaceMarker { } }
namespace GalsavanData.DataService.WebServices.DSD.FZSD1400 { internal static class NamespaceMarker { } }
namespace GalsavanData.DataService.WebServices.DSD.FZSD1700 { internal static class NamespaceMarker { } }
namespace GalsavanData.DataService.WebServices.DSD.Sharing.PortalSharer { internal static class NamespaceMarker { } }
