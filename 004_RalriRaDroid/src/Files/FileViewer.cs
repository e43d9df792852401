using System.IO;
using Android.Content;
using Plugin.CurrentActivity;
using Services.Base.Interfaces;

namespace RalriRa.Droid.Files
{
    /// <summary>
    /// Hands a text file of the files folder to a viewer app.
    /// </summary>
    public class FileViewer : IFileViewer
    {
        public void ShowTxtFromLocal(string filename)
        {
            var file = new Java.IO.File(Path.Combine(Android.App.Application.Context.FilesDir.AbsolutePath, filename));
            var intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(Android.Net.Uri.FromFile(file), "text/plain");
            CrossCurrentActivity.Current.Activity.StartActivity(intent);
        }
    }
}
