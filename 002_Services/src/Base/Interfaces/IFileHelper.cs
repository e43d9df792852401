/*
 * File access contract for saving text, saving and loading lists of lines, and deleting files by
 * name.
 */
using System.Collections.Generic;

namespace Services.Base.Interfaces
{
    public interface IFileHelper
    {
        void SaveText(string filename, string text);
        List<string> LoadLines(string filename);
        void SaveLines(string fileName, List<string> lines);

        void DeleteFile(string filename);
    }
}
