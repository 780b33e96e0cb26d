/*
 * Contract that returns a base URL string and the paths of the download and document folders.
 */
namespace ValmeRia.Services
{
    public interface IBaseUrl
    {
        string Get();
        string GetDownloadFolderPath();
        string GetDocumentFolderPath();
    }
}
