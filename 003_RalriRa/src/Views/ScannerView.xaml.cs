/*
 * A page that hides its back button, keeps the navigation bar, and routes App's sleep and resume
 * messages to its private scanner handlers. The finalizer removes both subscriptions.
 */
using RalriRa;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalriRa.Views
{
    public partial class ScannerView : ContentPage
    {
        public ScannerView()
        {
            InitializeComponent();
            // Hides the bar's back arrow while the bar itself stays visible.
            NavigationPage.SetHasBackButton(this, false);
            NavigationPage.SetHasNavigationBar(this, true);
            // Registered with this page as the subscriber, which is the key the finalizer later
            // uses to unsubscribe.
            MessagingCenter.Subscribe<App>(this, App.MessageOnSleep, DisableScanner);
            MessagingCenter.Subscribe<App>(this, App.MessageOnResume, EnableScanner);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
        public void DisableScanner()
        {
            // Public parameterless entry that forwards to the message handler with a null sender.
            DisableScanner(null);
        }

        public void GoBack(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }
            

        private void DisableScanner(object sender)
        {
            
        }

        private void EnableScanner(object sender)
        {
        }

        public void DestroyScanner()
        {
            // Invokes the page's OnDisappearing override directly rather than through navigation.
            OnDisappearing();
        }

        ~ScannerView()
        {
            DisableScanner(this);
            MessagingCenter.Unsubscribe<App>(this, App.MessageOnSleep);
            MessagingCenter.Unsubscribe<App>(this, App.MessageOnResume);
        }

    }
}
