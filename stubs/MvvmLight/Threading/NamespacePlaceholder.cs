// Stand-in for MvvmLight's GalaSoft.MvvmLight.Threading namespace, written from this project's calls.
namespace GalaSoft.MvvmLight.Threading
{
    /// <summary>
    /// The project only names this namespace in a using; a namespace needs a type to exist.
    /// </summary>
    internal static class NamespacePlaceholder
    {
    }
}
