/*
 * Supplies Android locations for IBaseUrl through DependencyService: a file URL for the APK asset
 * root, and the absolute paths of the shared Downloads and Documents folders on external storage.
 */
using System;
using Xamarin.Forms;
using ValmeRia.Droid;
using ValmeRia.Services;
using Android.Content;
using Java.IO;

[assembly: Dependency(typeof(BaseUrl_Android))]
namespace ValmeRia.Droid
{
    public class BaseUrl_Android : IBaseUrl
    {
        public string Get()
        {
            // Files bundled under the project's Assets folder resolve under this prefix.
            return "file:///android_asset/";
        }

        public string GetDownloadFolderPath()
        {
            // Only a path string is returned; nothing here creates the folder or checks storage
            // permission.
            return Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).AbsolutePath;
        }

        public string GetDocumentFolderPath()
        {
            return Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDocuments).AbsolutePath;
        }
    }

}
