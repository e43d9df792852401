/*
 * Pushes a page and then drops the pages from index startAt up to the old top, disposing their
 * view models.
 */
using System.Linq;
using CommonLib.Base.ViewModels;
using Xamarin.Forms;

namespace Services.ServiceHelper.Navigation
{
    public static class NavigationExtensions
    {
        public static async void PushAndRemovePrevious(this INavigation stack, Page page, int startAt)
        {
            int count = stack.NavigationStack.Count;

            // Make sure no double stacking happens
            if (page.GetType() == stack.NavigationStack.Last().GetType())
            {
                return;
            }

            await stack.PushAsync(page);
            // Later pages shift down after each removal, so index startAt is reused: for stack
            // [A,B,C], startAt 1, pushing D gives [A,D].
            for (int i = startAt; i < count; i++)
            {
                (stack.NavigationStack[startAt].BindingContext as ViewModelBase)?.DisposeViewModel();
                stack.RemovePage(stack.NavigationStack[startAt]);
            }
        }
    }
}
