// A stand-in for the Microsoft.Web.WebView2 package (WinForms assembly): the Edge renderer and its host
// program can't run here. The control holds its CoreWebView2's plain page view.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private double zoom = 1;
        private Color background = Color.White;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public double ZoomFactor
        {
            get => zoom;
            set { zoom = value; if (CoreWebView2 != null) CoreWebView2.View.Zoom = value; }
        }

        public Color DefaultBackgroundColor
        {
            get => background;
            set { background = value; if (CoreWebView2 != null) CoreWebView2.View.BackColor = value; }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 != null) return;
            CoreWebView2 = new CoreWebView2(environment ?? await CoreWebView2Environment.CreateAsync());
            CoreWebView2.View.BackColor = background;
            CoreWebView2.View.Zoom = zoom;
            Controls.Add(CoreWebView2.View);
        }
    }
}
