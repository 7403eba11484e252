// Stand-in for DunGen (the host's dungeon generator): src/ opens the DunGen namespace but names nothing
// in it; this keeps the namespace present.
namespace DunGen
{
    internal static class NamespaceMarker { }
}
