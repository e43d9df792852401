/*
 * Stores and reads text files by plain file name in the app's private files folder. Every method
 * resolves the name through GetPath first.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Base.Interfaces;

namespace RalriRa.Droid.Files
{
    /// <summary>
    /// Text files in the app's own files folder.
    /// </summary>
    public class FileHelper : IFileHelper
    {
        private static string GetPath(string filename)
        {
            return Path.Combine(Android.App.Application.Context.FilesDir.AbsolutePath, filename);
        }

        public void SaveText(string filename, string text)
        {
            // Creates the file or overwrites it completely.
            File.WriteAllText(GetPath(filename), text);
        }

        /// <summary>
        /// A missing file gives an empty list.
        /// </summary>
        public List<string> LoadLines(string filename)
        {
            var path = GetPath(filename);
            // The lines come back without their line breaks.
            return File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        }

        public void SaveLines(string fileName, List<string> lines)
        {
            // Replaces any earlier content.
            File.WriteAllLines(GetPath(fileName), lines);
        }

        public void DeleteFile(string filename)
        {
            // Deleting a name that does not exist is not an error.
            File.Delete(GetPath(filename));
        }
    }
}
