/*
 * Contract for showing a message as either a long or a short alert.
 */
namespace Services.Base.Interfaces
{
    public interface IToastHelper
    {
        void LongAlert(string message);
        void ShortAlert(string message);
    }
}
