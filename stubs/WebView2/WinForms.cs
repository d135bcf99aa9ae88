// Stand-in for the Microsoft.Web.WebView2 package's WinForms control, compiled into the window off
// Windows only: a control that paints its DefaultBackgroundColor and the current Source, hosting
// the stand-in CoreWebView2 (Core.cs).
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public WebView2() { ResizeRedraw = true; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) {
                CoreWebView2 = new CoreWebView2(environment);
                CoreWebView2.SourceChanged += delegate { Invalidate(); };
                environment.Attach(CoreWebView2);
            }
            return Task.FromResult(true);
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (CoreWebView2 != null) TextRenderer.DrawText(e.Graphics, CoreWebView2.Source, Font, ClientRectangle, Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && CoreWebView2 != null) CoreWebView2.Environment.Detach(CoreWebView2);
            base.Dispose(disposing);
        }
    }
}
