using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DGJShell;
using Xunit;

namespace DGJ.Tests
{
    public class ShellTests
    {
        /// <summary>
        /// The constructor runs again before each test, so the context is set anew every time.
        /// </summary>
        public ShellTests()
        {
            // What Application.Run installs in Program.Main: async work comes back to the form's thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        [Fact]
        public void PageFromConfiguredServerFlashesTrayUntilShown()
        {
            var asked = new List<string>();
            int port = FreePort();
            using (var server = new HttpListener()) {
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                // GetContext blocks for each request, and disposing the listener at the end of the
                // using makes it throw, which the catch turns into the end of this loop.
                ThreadPool.QueueUserWorkItem(_ => {
                    try {
                        while (true) {
                            var ctx = server.GetContext();
                            lock (asked) asked.Add(ctx.Request.Url.AbsolutePath);
                            if (ctx.Request.Url.AbsolutePath != "/") ctx.Response.StatusCode = 404;
                            byte[] page = Encoding.UTF8.GetBytes("<p>hi</p><script>chrome.webview.postMessage(\"yx-newmsg\");</script>");
                            ctx.Response.OutputStream.Write(page, 0, page.Length);
                            ctx.Response.Close();
                        }
                    } catch (Exception) { }
                });
                TestHome.WriteConfig(TestHome.Create(), "http://127.0.0.1:" + port);
                using (var form = new ShellForm()) {
                    form.Show();
                    // The download result arrives only through Application.DoEvents, and Pump also
                    // returns after ten seconds, so the assertion below tells a timeout apart.
                    TestHome.Pump(() => TestHome.Field<bool>(form, "_flashing"));
                    lock (asked) Assert.Contains("/", asked);
                    Assert.True(TestHome.Field<bool>(form, "_flashing"));

                    TestHome.Call(form, "ShowFromTray");
                    Assert.False(TestHome.Field<bool>(form, "_flashing"));
                }
            }
        }

        [Fact]
        public void FirstRunWritesAndUsesDefaultServer()
        {
            string home = TestHome.Create();
            using (var form = new ShellForm()) {
                // No config was written, so constructing the form alone must create the file with
                // the default URL.
                Assert.Equal("https://server.example/daguanjia", File.ReadAllText(TestHome.ConfigFile(home)));
                Assert.Equal("https://server.example/daguanjia", TestHome.Field<string>(form, "_serverUrl"));
            }
        }

        [Fact]
        public void UpdateDoneFileIsConsumedAtStart()
        {
            TestHome.WriteConfig(TestHome.Create(), "http://127.0.0.1:1");
            // The marker sits beside the program, not in the temporary home, and finally removes
            // it even when the assertion fails.
            string done = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.done");
            File.WriteAllText(done, "1.0.8.5");
            try {
                using (new ShellForm()) Assert.False(File.Exists(done));
            } finally { File.Delete(done); }
        }

        [Fact]
        public void ClosingHidesToTrayAndKeepsRunning()
        {
            TestHome.WriteConfig(TestHome.Create(), "http://127.0.0.1:1");
            using (var form = new ShellForm()) {
                form.Show();
                // Close must be turned into hiding: afterwards the form is invisible but not
                // disposed.
                form.Close();
                Assert.False(form.Visible);
                Assert.False(form.IsDisposed);
            }
        }

        [Fact]
        public void F2InThePageOpensServerSettings()
        {
            TestHome.WriteConfig(TestHome.Create(), "http://127.0.0.1:1");
            using (var form = new ShellForm()) {
                form.Show();
                var page = TestHome.Field<Control>(form, "_wv");
                page.Focus();
                var asked = new List<string>();
                // The test relies on F2 opening a modal box, whose message loop lets this timer
                // tick before WndProc returns, recording and closing every other open form.
                var answer = new System.Windows.Forms.Timer { Interval = 100 };
                answer.Tick += (s, e) => {
                    foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                        if (box != form) { asked.Add(box.Text); box.Close(); }
                };
                answer.Start();
                // The key as the X server hands it to the focused page control: WM_KEYDOWN.
                TestHome.Call(page, "WndProc", Message.Create(page.Handle, 0x100, (IntPtr)Keys.F2, IntPtr.Zero));
                answer.Stop();
                Assert.Contains("宜叙大管家 - 服务器配置", asked);
            }
        }

        [Fact]
        public void UpdateRulesCompareVersionsAndReadJson()
        {
            // The cases expect the first differing part to decide (9 over 8), a shorter or equal
            // version to give false, and a non-numeric part to give false.
            Func<string, string, object> greater = (a, b) => TestHome.Call(typeof(ShellForm), "VersionGreater", a, b);
            Assert.Equal(true, greater("1.0.9", "1.0.8.4"));
            Assert.Equal(false, greater("1.0.8", "1.0.8.4"));
            Assert.Equal(false, greater("1.0.8.4", "1.0.8.4"));
            Assert.Equal(false, greater("1.0.x.9", "1.0.8.4"));

            string json = "{\"version\": \"1.0.9.0\", \"note\": \"n\"}";
            Assert.Equal("1.0.9.0", TestHome.Call(typeof(ShellForm), "ExtractJsonString", json, "version"));
            // An absent key is expected to give an empty string, not null.
            Assert.Equal("", TestHome.Call(typeof(ShellForm), "ExtractJsonString", json, "zipUrl"));
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, which is read back and released
            // for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
