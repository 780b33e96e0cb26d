/*
 * Contract for launching a URI with a bool result, and for opening the file manager or the Play
 * Store.
 */
namespace ValmeRia.Services
{
    public interface IOpenAppService
    {
        bool Launch(string stringUri);
        void LaunchFileManager();
        void LaunchPlayStore(string strUri);
    }
}
