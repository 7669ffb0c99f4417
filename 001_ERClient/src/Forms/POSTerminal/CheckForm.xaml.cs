using ERClient.Helpers;
using ERClient.TestLocalCommands;
using ERClient.Views;
using Logic.POSTerminal;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ERClient.Forms.POSTerminal
{
    /// <summary>
    /// Read-only view of a saved receipt rendered as HTML.
    /// </summary>
    public class CheckForm : BaseContentPage
    {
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
            
            // Non-file links are handed to the system; here e.Cancel is set after the await, so it
            // may come too late to stop the WebView from following the link itself.
            webView.Navigating += async (s, e) =>
            {
                if (e.Url.StartsWith("file://"))
                {
                    return;
                }
                if (await Launcher.CanOpenAsync(e.Url))
                {
                    await Launcher.OpenAsync(e.Url);
                    e.Cancel = true;
                }
            };

            PageTitle = Language.POSTerminal.Menu.Check;
            base.PageContent = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {webView }
            };


            IsDisabledForm = false;
            


        }
    }
}
