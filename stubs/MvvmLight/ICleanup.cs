// Stand-in for MvvmLight's GalaSoft.MvvmLight.ICleanup, written from this project's calls.
namespace GalaSoft.MvvmLight
{
    public interface ICleanup
    {
        void Cleanup();
    }
}
