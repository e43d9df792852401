/*
 * Contract for showing a local text file given its file name.
 */
namespace Services.Base.Interfaces
{
    public interface IFileViewer
    {
        void ShowTxtFromLocal(string filename);
    }
}
