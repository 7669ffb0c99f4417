using System;
using Logic.POSTerminal;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Data.Common;
using ERClient.Helpers;

namespace ERClient.Views.POSTerminal
{
   /// <summary>
   /// Shows one receipt as HTML in a web view that fills the available space.
   /// </summary>
   public  class CheckView : ContentView
    {
        readonly BaseContentPage PageForm;
        public CHECK Check;
        readonly WebView browser;
        public CheckView(BaseContentPage page, CHECK check)
        {
            PageForm = page;
            Check = check;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.FillAndExpand;
            browser = new WebView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,          
            };
            browser.Navigating += async (s, e) =>
            {
                if (e.Url.StartsWith("file://")) return;
                // Other addresses go to a device app when one can open them. The web view reads
                // Cancel when the handler returns at its first await, so it is set before it.
                e.Cancel = true;
                if (await Launcher.CanOpenAsync(e.Url))
                {
                    await Launcher.OpenAsync(e.Url);
                }
            };
            Content = browser;
            if (Check != null) SetDataView();
        }

        /// <summary>
        /// Can be called again to reload the receipt from Check.
        /// </summary>
        public void SetDataView() {
            browser.Source = MyHelpers.GetHtmlWebViewSourceCheck(PageForm,Check);
        }
    }
}
