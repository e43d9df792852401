/*
 * Shows Android toasts with the application context, so no activity is needed; LongAlert and
 * ShortAlert differ only in how long the toast stays.
 */
using Android.App;
using Android.Widget;
using Services.Base.Interfaces;

namespace RalriRa.Droid.Helper
{
    public class ToastHelper : IToastHelper
    {
        public void LongAlert(string message)
        {
            Toast.MakeText(Application.Context, message, ToastLength.Long).Show();
        }

        public void ShortAlert(string message)
        {
            Toast.MakeText(Application.Context, message, ToastLength.Short).Show();
        }
    }
}
