// Stand-in for Xamarin.Essentials' Launcher on Android: opens an address as the package does there, through an ACTION_VIEW intent of the Android stand-in.
using System;
using System.Threading.Tasks;
using Android.Content;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        /// <summary>
        /// Hands the address to the app that views it (the phone's browser), from the application's context.
        /// </summary>
        public static Task OpenAsync(Uri uri)
        {
            var intent = new Intent(Intent.ActionView).SetDataAndType(Android.Net.Uri.Parse(uri.OriginalString), null).AddFlags(ActivityFlags.NewTask);
            Android.App.Application.Context.StartActivity(intent);
            return Task.CompletedTask;
        }
    }
}
