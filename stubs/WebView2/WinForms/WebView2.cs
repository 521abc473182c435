// Stand-in for the WebView2 runtime, which needs Windows: the control shows the text of the page that
// CoreWebView2 (stubs/WebView2/Core) fetched, in a read-only text box.
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : TextBox
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public WebView2()
        {
            Multiline = true;
            ReadOnly = true;
            ScrollBars = ScrollBars.Vertical;
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(text => Text = text);
            return Task.CompletedTask;
        }
    }
}
