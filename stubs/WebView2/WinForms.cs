/*
 * Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms), which needs the
 * Windows-only browser runtime. It is a plain control that paints its background colour and
 * hands out the stand-in CoreWebView2 of Core.cs.
 */
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public bool AllowExternalDrop { get; set; } = true;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) { CoreWebView2 = new CoreWebView2(this); }
            return Task.FromResult(0);
        }
    }
}
