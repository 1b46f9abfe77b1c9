// Stand-in for Telerik UI for WPF: namespaces the program imports without using a type from them.
namespace Telerik.Windows.Controls.Input
{
    internal static class NamespaceMarker
    {
    }
}

namespace Telerik.Windows.Data
{
    internal static class NamespaceMarker
    {
    }
}

namespace Telerik.Windows.Documents.Flow.Model.Styles
{
    internal static class NamespaceMarker
    {
    }
}
