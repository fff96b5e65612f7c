using System.Reflection;
using System.Runtime.Loader;

namespace SYDATRA.Tests;

internal static class WpfStandIn
{
    /// <summary>
    /// PresentationFramework is not on Linux: the message box enums that service callbacks name
    /// come from the stand-in of stubs/PresentationFramework, copied beside the tests.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Resolve() => AssemblyLoadContext.Default.Resolving += (context, name) =>
        name.Name == "PresentationFramework"
            ? context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "PresentationFramework.dll"))
            : null;
}
