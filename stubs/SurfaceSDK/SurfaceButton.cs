// Stand-in for the Microsoft Surface SDK's Microsoft.Surface.Presentation assembly (not served on
// NuGet): its SurfaceButton is a touch-enabled WPF Button; here it is a plain Button, mapped to the
// SDK's XAML namespace.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/surface/2008", "Microsoft.Surface.Presentation.Controls")]

// The kiosk files name these two namespaces in usings but use none of their types.
namespace Microsoft.Surface.Presentation
{
    internal static class NamespaceMarker { }
}

namespace Microsoft.Surface.Presentation.Input
{
    internal static class NamespaceMarker { }
}

namespace Microsoft.Surface.Presentation.Controls
{
    public class SurfaceButton : Button
    {
    }
}
