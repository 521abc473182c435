using System;
using System.Threading;
using System.Windows.Forms;
using System.Net;

namespace DGJShell
{
    static class Program
    {
        public const string ClientVersion = "1.0.8.4";
        private const string MutexName = "CalnoLia_Daguanjia_SingleInstance";
        internal const string ShowEventName = "CalnoLia_Daguanjia_ShowEvent";
        /// <summary>
        /// Static so the named mutex stays owned, and blocks other launches, until the form's
        /// message loop ends.
        /// </summary>
        private static Mutex _instanceMutex;

        [STAThread]
        static void Main()
        {
            // 强制启用 TLS 1.2（解决 WebView2 / Cloudflare / HTTPS 加载问题）
            try
            {
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12;
            }
            catch { }
            // createdNew is false when another process already created a mutex with this name, so
            // this launch is a duplicate.
            _instanceMutex = new Mutex(true, MutexName, out bool createdNew);
            if (!createdNew)
            {
                try
                {
                    // Signals the running instance through its named event; if no such event
                    // exists, the exception is ignored and this process exits.
                    using (var evt = EventWaitHandle.OpenExisting(ShowEventName)) evt.Set();
                }
                catch { }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ShellForm());
            // Keeps the mutex from being collected while Application.Run is active.
            GC.KeepAlive(_instanceMutex);
        }
    }
}
