/*
 * Contract for a native Android row view that any view-model item can refill.
 */
using RalriRa.ViewModels.ViewModelItems;
using View = Android.Views.View;

namespace RalriRa.Droid.Cells
{
    public interface INativeCell
    {
        View ViewItem { get; }
        void UpdateCell(ControlViewModelItemBase item);
    }
}
