// Stand-in for the WebView2 WinForms control of Microsoft's Microsoft.Web.WebView2 package, for
// builds off Windows. It renders nothing: the page runs in a headless Chromium (see Core.cs).
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public Color DefaultBackgroundColor {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        // Starts the browser and attaches to its page; events are raised on the calling thread.
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) CoreWebView2 = await CoreWebView2.StartAsync(environment);
        }

        // Windows takes the keyboard focus away from a hidden window; Mono keeps it until the
        // focused handle is destroyed, so a hidden form would still count as focused.
        protected override void OnParentChanged(System.EventArgs e) {
            base.OnParentChanged(e);
            if (Parent != null)
                Parent.VisibleChanged += (s, a) => { if (!Parent.Visible && Focused) RecreateHandle(); };
        }

        protected override void Dispose(bool disposing) {
            if (disposing && CoreWebView2 != null) CoreWebView2.Stop();
            base.Dispose(disposing);
        }
    }
}
