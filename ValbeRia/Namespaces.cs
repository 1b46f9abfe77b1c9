// The program imports these ValbeRia namespaces without using a type of them; a namespace only
// exists in the assembly's metadata through a type, so each holds an empty marker.
// ValbeRia.Fhir.Exception (imported by PatientModel.7.cs) is left out: a namespace of that name would
// hide System.Exception in all code inside ValbeRia.Fhir (such as FhirClient). ValbeRia.Task hides a
// plain (non-generic) Task the same way for code inside namespace ValbeRia.

namespace ValbeRia.Attributes { internal static class NamespaceMarker { } }
namespace ValbeRia.Client.Models { internal static class NamespaceMarker { } }
namespace ValbeRia.Context { internal static class NamespaceMarker { } }
namespace ValbeRia.Core { internal static class NamespaceMarker { } }
namespace ValbeRia.EasyTi { internal static class NamespaceMarker { } }
namespace ValbeRia.Execution { internal static class NamespaceMarker { } }
namespace ValbeRia.Extensions { internal static class NamespaceMarker { } }
namespace ValbeRia.Fhir.Exceptions { internal static class NamespaceMarker { } }
namespace ValbeRia.Fhir.Services { internal static class NamespaceMarker { } }
namespace ValbeRia.Initialization { internal static class NamespaceMarker { } }
namespace ValbeRia.Messages { internal static class NamespaceMarker { } }
namespace ValbeRia.Prescription.Entities { internal static class NamespaceMarker { } }
namespace ValbeRia.Results { internal static class NamespaceMarker { } }
namespace ValbeRia.Services { internal static class NamespaceMarker { } }
namespace ValbeRia.Smartcard { internal static class NamespaceMarker { } }
namespace ValbeRia.Task { internal static class NamespaceMarker { } }
namespace ValbeRia.Tasks { internal static class NamespaceMarker { } }
namespace ValbeRia.Tpm { internal static class NamespaceMarker { } }
namespace ValbeRia.UI.Navigation { internal static class NamespaceMarker { } }
namespace ValbeRia.Update { internal static class NamespaceMarker { } }
namespace ValbeRia.WindowsDiD { internal static class NamespaceMarker { } }
