// Stand-in: declares the namespaces of the libraries that no registry serves (DunGen, LethalLib.Modules),
// so that `using` lines in src/ resolve before their members are stubbed in the files beside this one.
namespace DunGen { internal static class NamespaceMarker { } }
namespace LethalLib.Modules { internal static class NamespaceMarker { } }
