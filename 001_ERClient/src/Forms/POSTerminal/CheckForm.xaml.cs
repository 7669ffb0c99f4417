/*
 * Shows one fiscal check as HTML in a web view that fills the page; the HTML comes from
 * MyHelpers.GetHtmlWebViewSourceCheck for the check passed to the constructor, and non-file links
 * open outside the app.
 */
using ERClient.Helpers;
using ERClient.Views;
using Logic.POSTerminal;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ERClient.Forms.POSTerminal
{
    public class CheckForm : BaseContentPage
    {
        /// <summary>
        /// Fixed at construction; SetView reads it once to build the page.
        /// </summary>
        private readonly CHECK Check;
        public CheckForm(CHECK check)
        {
            Check = check;

            SetView();            
        }

        public void SetView()
        {
            SetHeaderBackButton();
            WebView webView = new WebView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Source = MyHelpers.GetHtmlWebViewSourceCheck(this, Check)
            };
            
            // Non-file links are handed to the system; e.Cancel is set before the first await, while
            // the WebView still reads it, so the WebView does not follow the link itself.
            webView.Navigating += async (s, e) =>
            {
                if (e.Url.StartsWith("file://"))
                {
                    return;
                }
                e.Cancel = true;
                if (await Launcher.CanOpenAsync(e.Url))
                {
                    await Launcher.OpenAsync(e.Url);
                }
            };

            PageTitle = Language.POSTerminal.Menu.Check;
            base.PageContent = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {webView }
            };


            // The form is re-enabled only after the content is in place.
            IsDisabledForm = false;
            


        }
    }
}
