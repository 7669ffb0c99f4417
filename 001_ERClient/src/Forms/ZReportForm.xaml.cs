/*
 * Renders a Z report as HTML in a web view that fills the page. It loads an embedded HTML template
 * and fills its header placeholders from ZREPHEAD. It then builds table rows for sales and returns
 * per pay form with their totals, service input and output and receipt counts, and inserts those
 * rows at one marker. Links other than local files are opened outside the app.
 */
using ERClient.Forms.POSTerminal;
using ERClient.Helpers;
using ERClient.Images;
using ERClient.Views;
using ERClient.Views.POSTerminal;
using Logic.POSTerminal;
using System;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ERClient.Forms
{
    public class ZReportForm : BaseContentPage
    {
        /// <summary>
        /// Set once by the constructor; SetView reads it while building the HTML.
        /// </summary>
        private readonly ZREP _zrep;
        public ZReportForm(ZREP zrep)
        {
            _zrep = zrep;

            SetView();            
        }

        public void SetView()
        {
            SetHeaderBackButton();
            WebView webView = new WebView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            // Local file URLs load inside the page; any other URL is cancelled here, before the
            // first await, and opened outside the app when the system can open it.
            webView.Navigating += async (s, e) =>
            {
                // Same link handling as on the check page.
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

            // Starts empty; if the template resource is not found, bytes is null, Html is never
            // set and the view shows nothing.
            HtmlWebViewSource source = new HtmlWebViewSource();

            byte[] bytes = ERClient.Images.Resources.GetBytes("ERClient.Images.Info.ZReportNew.html"); 

            if (bytes != null)
            {
                // The template bytes are read as UTF-8 text.
                string html= System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);

                // Each Replace swaps every occurrence of its token. Dates use day.month.year with
                // 24-hour time and seconds.
                html= html.Replace("#TIME#", _zrep.ZREPHEAD.DtCreate.ToString("dd.MM.yyyy HH:mm:ss"))
                    .Replace("#NAMEFOP#", POSTerminalService.OrgNameNormalize(_zrep.ZREPHEAD.ORGNM, _zrep.ZREPHEAD.TIN))
                    .Replace("#NAMESHOP#", _zrep.ZREPHEAD.POINTNM)
                    .Replace("#ADDRESS#", _zrep.ZREPHEAD.POINTADDR)
                    .Replace("#TIN#", "ІД: " + _zrep.ZREPHEAD.TIN)
                    .Replace("#IPN#", String.IsNullOrWhiteSpace(_zrep.ZREPHEAD.IPN) ? null : "<p align=\"CENTER\" style=\"margin-bottom: 0cm\">ПН: " + _zrep.ZREPHEAD.IPN + "</p>")
                    .Replace("<!--#RROFN#-->", "<p align='CENTER' style='margin-bottom: 0cm'>" + Language.POSTerminal.Menu.RegistrarFiscalNumber + _zrep.ZREPHEAD.CASHREGISTERNUM + "</p>")
                    .Replace("<!--#DOCFN#-->", "<p align='CENTER' style='margin-bottom: 0cm'>" + Language.POSTerminal.Menu.DocumentFiscalNumber + _zrep.ZREPHEAD.ORDERTAXNUM + "</p>");

                // Rows appear in this order: divider, sales heading, one row per sales pay form,
                // sales total, divider, returns heading, one row per return pay form, returns
                // total, divider, service input, service output, sales count, returns count,
                // divider.
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("<TR VALIGN=TOP><TD colspan=2><div style='border-top: 1px solid #ccc;'></div></TD></TR>");
                sb.Append("<tr><td colspan=\"2\"><P ALIGN=center><b>Продажі</b></P></td></tr>");
                // A missing section or an empty PAYFORMS array adds no rows; the heading and total
                // still appear.
                if (_zrep.ZREPREALIZ?.PAYFORMS?.Length>0)
                {
                    foreach(var item in _zrep.ZREPREALIZ.PAYFORMS)
                    {
                        // Name and sum are concatenated into the markup as they are.
                        sb.Append(@"<TR VALIGN=TOP>
                            <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                <P LANG = ""uk-UA"" ALIGN = LEFT >" + item.PAYFORMNM);

                        sb.Append(@"</P>
                            </TD>
                            <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                <P LANG=""uk-UA"" ALIGN=RIGHT>" + item.SUM + "</P></TD></TR>");
                    }
                }

                // With no sales section the total reads 0.00.
                sb.Append(@"<TR VALIGN=TOP>
                            <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                <P LANG = ""uk-UA"" ALIGN = LEFT ><B>СУМА, ГРН</B></P>
                            </TD>
                            <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                <P LANG=""uk-UA"" ALIGN=RIGHT>" + (_zrep.ZREPREALIZ?.SUM ?? "0.00") + "</P></TD></TR>");


                sb.Append("<TR VALIGN=TOP><TD colspan=2><div style='border-top: 1px solid #ccc;'></div></TD></TR>");
                sb.Append("<tr><td colspan=\"2\"><P ALIGN=center><b>Повернення</b></P></td></tr>");
                if (_zrep.ZREPRETURN?.PAYFORMS?.Length > 0)
                {
                    foreach (var item in _zrep.ZREPRETURN.PAYFORMS)
                    {
                        sb.Append(@"<TR VALIGN=TOP>
                            <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                <P LANG = ""uk-UA"" ALIGN = LEFT >" + item.PAYFORMNM);

                        sb.Append(@"</P>
                            </TD>
                            <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                <P LANG=""uk-UA"" ALIGN=RIGHT>" + item.SUM + "</P></TD></TR>");
                    }
                }
                // Same fallback for returns: 0.00 when ZREPRETURN is null.
                sb.Append(@"<TR VALIGN=TOP>
                            <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                <P LANG = ""uk-UA"" ALIGN = LEFT ><B>СУМА, ГРН</B></P>
                            </TD>
                            <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                <P LANG=""uk-UA"" ALIGN=RIGHT>" + (_zrep.ZREPRETURN?.SUM ?? "0.00") + "</P></TD></TR>");


                sb.Append("<TR VALIGN=TOP><TD colspan=2><div style='border-top: 1px solid #ccc;'></div></TD></TR>");
                // Service input and output are taken from ZREPBODY and printed as they are.
                sb.Append(@"<TR VALIGN=TOP>
                            <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                <P LANG = ""uk-UA"" ALIGN = LEFT >Службовий внесок, грн</P>
                            </TD>
                            <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                <P LANG=""uk-UA"" ALIGN=RIGHT>" + _zrep.ZREPBODY.SERVICEINPUT + "</P></TD></TR>");

                sb.Append(@"<TR VALIGN=TOP>
                            <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                <P LANG = ""uk-UA"" ALIGN = LEFT >Службова видача, грн</P>
                            </TD>
                            <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                <P LANG=""uk-UA"" ALIGN=RIGHT>" + _zrep.ZREPBODY.SERVICEOUTPUT + "</P></TD></TR>");

                // When the section is null, ?. yields null for the whole ToString call and ??
                // shows 0; a count of 3 shows 3.
                sb.Append(@"<TR VALIGN=TOP>
                            <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                <P LANG = ""uk-UA"" ALIGN = LEFT >Кількість чеків продажу</P>
                            </TD>
                            <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                <P LANG=""uk-UA"" ALIGN=RIGHT>" + (_zrep.ZREPREALIZ?.ORDERSCNT.ToString() ?? "0") + "</P></TD></TR>");

                sb.Append(@"<TR VALIGN=TOP>
                            <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                <P LANG = ""uk-UA"" ALIGN = LEFT >Кількість чеків повернення</P>
                            </TD>
                            <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                <P LANG=""uk-UA"" ALIGN=RIGHT>" + (_zrep.ZREPRETURN?.ORDERSCNT.ToString() ?? "0") + "</P></TD></TR>");

                sb.Append("<TR VALIGN=TOP><TD colspan=2><div style='border-top: 1px solid #ccc;'></div></TD></TR>");

                // The block goes in after the header replacements; ORDERTAXNUM and the report time
                // are then filled in wherever the template still holds their tokens, with the same
                // date format as #TIME#.
                html = html.Replace("<!--#ZVIT#-->", sb.ToString());
                html = html.Replace("#ORDERTAXNUM#", _zrep.ZREPHEAD.ORDERTAXNUM);
                html = html.Replace("#DATETIMEZVIT#", _zrep.ZREPHEAD.DtCreate.ToString("dd.MM.yyyy HH:mm:ss"));

                source.Html = html;
            }

            // Assigned even when the template was not found, which leaves an empty page.
            webView.Source= source;

            PageTitle = Language.POSTerminal.Menu.Z_report;
            base.PageContent = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {webView }
            };

            // The form is re-enabled once the content is set.
            IsDisabledForm = false;
        }
    }
}
