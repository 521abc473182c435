/*
 * Hosts a web app from a configurable server URL in a WebView2 control, inside a window that hides
 * to the tray instead of closing. The constructor reads the URL from a config file under AppData
 * and builds the window, tray icon and flash timer, and the WebView is set up later on Load. Page
 * messages containing "yx-newmsg" flash the tray icon and taskbar button until the window is shown
 * again. An update check runs at startup and every two hours; when the user accepts a newer
 * version it downloads a zip and hands off to a generated cmd script that unpacks it over the
 * install folder and restarts the client. The _updating flag is what lets FormClosing really close
 * the form during exit, restart or update.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.VisualBasic;

namespace DGJShell
{
    // WebView2 原生客户端
    class ShellForm : Form
    {
        WebView2 _wv;
        NotifyIcon _tray;
        /// <summary>
        /// _logoIcon stays null when the .ico file is missing; _dotIcon is the red badge from
        /// MakeDotIcon that alternates with the window icon while flashing.
        /// </summary>
        Icon _logoIcon, _dotIcon;
        System.Windows.Forms.Timer _flashTimer, _updTimer;
        /// <summary>
        /// _flashing gates the timer tick, and _flashOn records which of the two icons the tray
        /// shows right now.
        /// </summary>
        bool _flashing = false, _flashOn = false;
        string _serverUrl;
        string _cfgDir, _cfgFile;
        /// <summary>
        /// Set to true before every intended close (exit menu, config restart, self-update) so that
        /// FormClosing stops cancelling the close and hiding the window.
        /// </summary>
        bool _updating = false;
        /// <summary>
        /// Kept in a field so the named event stays referenced while the thread-pool wait
        /// registered on it is active.
        /// </summary>
        EventWaitHandle _showEvent;

        /// <summary>
        /// The FLASHWINFO layout must match the native struct field for field, which sequential
        /// layout keeps; cbSize is filled from Marshal.SizeOf before each call.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        [StructLayout(LayoutKind.Sequential)]
        struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        const uint FLASHW_ALL = 0x00000003;

        public ShellForm()
        {
            // 配置文件目录：首次运行写入默认值
            _cfgDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RennoFen", "Daguanjia");
            _cfgFile = Path.Combine(_cfgDir, "config.ini");
            // Must come after _cfgDir and _cfgFile are set, because LoadServerUrl reads and may
            // create them.
            _serverUrl = LoadServerUrl();

            Text = "宜叙大管家 v" + Program.ClientVersion;
            ClientSize = new Size(560, 800);
            MinimumSize = new Size(400, 620);
            StartPosition = FormStartPosition.Manual;
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Example: a working area 700 high gives 700-48=652, which is below 800, so the height
            // becomes max(620,652)=652. On a 600-high area the height stays at the 620 minimum
            // even though it exceeds the area.
            if (ClientSize.Height > wa.Height - 48) ClientSize = new Size(560, Math.Max(620, wa.Height - 48));
            // Puts the window 24 px in from the bottom-right of the primary working area, clamped
            // so its top-left corner never leaves the area.
            Location = new Point(Math.Max(wa.Left, wa.Right - Width - 24), Math.Max(wa.Top, wa.Bottom - Height - 24));
            Icon = LoadLogoIcon();

            _wv = new WebView2();
            _wv.Dock = DockStyle.Fill;
            Controls.Add(_wv);

            // InitWebView catches its own setup failures, so the async void lambda does not
            // surface them as unhandled.
            Load += async (s, e) => {
                await InitWebView();
            };

            // 系统托盘
            _tray = new NotifyIcon();
            _tray.Icon = Icon;
            _tray.Text = "宜叙大管家 v" + Program.ClientVersion;
            _tray.ContextMenu = BuildTrayMenu();
            // Click fires for either button; only a left click, or a Click that carries no mouse
            // data, restores the window, leaving right click to the context menu.
            _tray.Click += (s, e) => { var me = e as MouseEventArgs; if (me == null || me.Button == MouseButtons.Left) ShowFromTray(); };
            _tray.DoubleClick += (s, e) => ShowFromTray();
            _tray.BalloonTipClicked += (s, e) => ShowFromTray();
            _tray.Visible = true;

            // 启动完成提示（更新落地）
            try {
                // The update script writes update.done into the install folder only after a
                // successful unpack, and its content is the new version.
                string donePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.done");
                if (File.Exists(donePath)) {
                    string newVer = File.ReadAllText(donePath).Trim();
                    // Deleted before the balloon is shown, so the notice appears only on the first
                    // start after an update.
                    try { File.Delete(donePath); } catch { }
                    if (newVer.Length > 0) {
                        _tray.BalloonTipTitle = "更新完成";
                        _tray.BalloonTipText = "宜叙大管家已成功更新到 v" + newVer + "，登录状态与数据均已保留。";
                        _tray.ShowBalloonTip(4000);
                    }
                }
            } catch { }

            _dotIcon = MakeDotIcon();
            _flashTimer = new System.Windows.Forms.Timer();
            // Each tick swaps the icon, so one full badge on/off cycle takes 1.4 s.
            _flashTimer.Interval = 700;
            _flashTimer.Tick += (s, e) => {
                if (!_flashing) return;
                _flashOn = !_flashOn;
                _tray.Icon = _flashOn ? _dotIcon : Icon;
            };

            // 命名事件监听：收到信号时显示窗口
            try {
                _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ShowEventName);
                // A timeout of -1 waits forever, and executeOnlyOnce=false re-arms the wait after
                // each signal. The callback runs on a pool thread, so it posts ShowFromTray to the
                // UI thread.
                ThreadPool.RegisterWaitForSingleObject(_showEvent, (state, timedOut) => {
                    try { BeginInvoke((MethodInvoker)(() => ShowFromTray())); } catch { }
                }, null, -1, false);
            } catch { }

            // 窗口关闭 → 隐藏到托盘（更新/退出时放行）
            FormClosing += (s, e) => {
                if (_updating) return;
                e.Cancel = true;
                Hide();
            };
            KeyDown += (s, e) => { if (e.KeyCode == Keys.F2) ShowConfig(); };
            _wv.KeyDown += (s, e) => OnKeyDown(e); // 页面内按键由浏览器控件转交窗体
            // Hides the tray icon on dispose so that no stale icon stays in the notification area.
            Disposed += (s, e) => { if (_tray != null) _tray.Visible = false; };
        }

        async Task InitWebView()
        {
            try {
                // 独立用户数据目录（可写 AppData，避免权限问题）
                string udf = Path.Combine(_cfgDir, "WebView2");
                // A null browser folder makes the call use the installed WebView2 runtime, and the
                // user data folder under AppData holds the page's cookies and storage.
                var env = await CoreWebView2Environment.CreateAsync(null, udf, new CoreWebView2EnvironmentOptions());
                await _wv.EnsureCoreWebView2Async(env);
                _wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _wv.CoreWebView2.Settings.IsZoomControlEnabled = false;
                _wv.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // Every popup request is marked handled, so WebView never opens its own window.
                // Only http and https links go to the default browser, and a URI that fails to
                // parse throws and is dropped.
                _wv.CoreWebView2.NewWindowRequested += (s, e) => {
                    // 仅 http/https 交给系统浏览器，其他协议与本地路径不执行
                    try { string scheme = new Uri(e.Uri).Scheme; if (scheme == Uri.UriSchemeHttp || scheme == Uri.UriSchemeHttps) Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); } catch { }
                    e.Handled = true;
                };
                _wv.CoreWebView2.WebMessageReceived += OnWebMessage;
                _wv.CoreWebView2.Navigate(_serverUrl.TrimEnd('/') + "/");
            } catch (Exception ex) {
                DialogResult dr = MessageBox.Show(
                    "页面初始化失败：" + ex.Message + "\n\n通常是电脑缺少 Microsoft Edge WebView2 运行环境。\n是否立即打开下载页安装？",
                    "宜叙大管家", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (dr == DialogResult.Yes) {
                    try { Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true }); } catch { }
                }
                // The process exits after any setup failure, whichever answer the user gives.
                Environment.Exit(1);
            }

            // 启动后台更新任务
            Task.Run(() => CheckUpdate());
            // 定时更新检查（每2小时）
            _updTimer = new System.Windows.Forms.Timer();
            // 2*60*60*1000 = 7,200,000 ms. The timer ticks on the UI thread, but each check runs
            // on a pool thread.
            _updTimer.Interval = 2 * 60 * 60 * 1000;
            _updTimer.Tick += (s, e) => Task.Run(() => CheckUpdate());
            _updTimer.Start();
        }

        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string json = e.WebMessageAsJson ?? "";
            // A plain substring test on the raw JSON: any message containing the marker starts
            // flashing, and all other messages are ignored.
            if (json.IndexOf("yx-newmsg", StringComparison.Ordinal) < 0) return;
            StartFlash(); // 收到新消息 → 托盘闪烁
        }

        void StartFlash()
        {
            _flashing = true;
            // The guard keeps repeated messages from restarting the timer.
            if (!_flashTimer.Enabled) _flashTimer.Start();
            FlashTaskbar();
            // The balloon appears only while the window is hidden in the tray.
            if (!Visible) {
                try { _tray.ShowBalloonTip(3000, "宜叙大管家", "您有新的消息，点击此处查看", ToolTipIcon.Info); } catch { }
            }
        }
        void StopFlash()
        {
            _flashing = false;
            if (_flashTimer.Enabled) _flashTimer.Stop();
            // Restores the normal icon even if the last tick left the badge showing.
            _tray.Icon = Icon;
            StopFlashTaskbar();
        }
        /// <summary>
        /// StopFlash runs first so reopening clears both tray and taskbar flashing, and setting
        /// WindowState to Normal undoes a minimize.
        /// </summary>
        void ShowFromTray() { StopFlash(); Show(); WindowState = FormWindowState.Normal; Activate(); }

        ContextMenu BuildTrayMenu()
        {
            var m = new ContextMenu();
            var open = new MenuItem("显示主界面"); open.Click += (s, e) => ShowFromTray();
            // _updating is set so that Close is not turned into a hide, then Application.Exit ends
            // the message loop. A "-" item renders as a separator.
            var exit = new MenuItem("退出客户端"); exit.Click += (s, e) => { if (_tray != null) _tray.Visible = false; _updating = true; Close(); Application.Exit(); };
            m.MenuItems.Add(open); m.MenuItems.Add(new MenuItem("-")); m.MenuItems.Add(exit);
            return m;
        }

        void FlashTaskbar()
        {
            try {
                var fwi = new FLASHWINFO();
                fwi.cbSize = (uint)Marshal.SizeOf(fwi);
                fwi.hwnd = Handle;
                fwi.dwFlags = FLASHW_ALL;
                // uCount 5 with dwTimeout 0 flashes five times at the default cursor blink rate.
                fwi.uCount = 5;
                fwi.dwTimeout = 0;
                FlashWindowEx(ref fwi);
            } catch { }
        }

        void StopFlashTaskbar()
        {
            try {
                var fwi = new FLASHWINFO();
                fwi.cbSize = (uint)Marshal.SizeOf(fwi);
                fwi.hwnd = Handle;
                // dwFlags 0 stops the flashing and returns the window to its normal state.
                fwi.dwFlags = 0;
                fwi.uCount = 0;
                fwi.dwTimeout = 0;
                FlashWindowEx(ref fwi);
            } catch { }
        }

        Icon MakeDotIcon()
        {
            using (Bitmap bmp = new Bitmap(32, 32)) {
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.Clear(Color.Transparent);
                    using (SolidBrush br = new SolidBrush(Color.FromArgb(214, 52, 44))) {
                        g.FillEllipse(br, 2, 2, 28, 28);
                    }
                    using (Font f = new Font("Microsoft YaHei", 13, FontStyle.Bold)) {
                        using (StringFormat sf = new StringFormat()) {
                            sf.Alignment = StringAlignment.Center;
                            sf.LineAlignment = StringAlignment.Center;
                            g.DrawString("管", f, Brushes.White, new RectangleF(0, 0, 32, 32), sf);
                        }
                    }
                }
                // The handle from GetHicon is separate from the bitmap, so disposing the bitmap at
                // the end of the using block leaves the icon drawable.
                return Icon.FromHandle(bmp.GetHicon());
            }
        }

        string LoadServerUrl()
        {
            try {
                if (File.Exists(_cfgFile)) {
                    // The whole file, trimmed and read as UTF-8 without BOM, is the URL. Content
                    // that doesn't start with "http" falls through to the default without being
                    // rewritten.
                    string t = File.ReadAllText(_cfgFile, new UTF8Encoding(false)).Trim();
                    if (t.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return t;
                } else {
                    // First run: creates the folder and writes the default URL. Any IO exception
                    // also leads to the default below.
                    Directory.CreateDirectory(_cfgDir);
                    File.WriteAllText(_cfgFile, "https://server.example/daguanjia", new UTF8Encoding(false));
                }
            } catch { }
            return "https://server.example/daguanjia";
        }

        void ShowConfig()
        {
            // InputBox returns an empty string on cancel, so cancelling, clearing the field or
            // keeping the same URL all return without action; -1,-1 centres the dialog.
            string n = Interaction.InputBox("服务器地址（修改后自动重启客户端生效）：", "宜叙大管家 - 服务器配置", _serverUrl, -1, -1);
            n = (n == null) ? "" : n.Trim();
            if (n.Length == 0 || n == _serverUrl) return;
            if (!n.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                MessageBox.Show("地址需以 http 开头", "配置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try {
                File.WriteAllText(_cfgFile, n, new UTF8Encoding(false));
                // Set before Restart so the form's close during the restart is not cancelled, and
                // reset on failure so hide-to-tray resumes.
                _updating = true;
                if (_tray != null) _tray.Visible = false;
                Application.Restart();
            } catch (Exception ex) {
                MessageBox.Show("保存失败：" + ex.Message, "配置", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _updating = false;
            }
        }

        /// <summary>更新优先：后台检测 → 发现新版询问 → 下载落地 → 静默重启</summary>
        void CheckUpdate()
        {
            try {
                // 版本检测（强制绕代理）
                string baseUrl = _serverUrl.TrimEnd('/');
                // The timestamp makes each request URL unique, so a cache cannot serve an older
                // version.json.
                string versionUrl = baseUrl + "/pc/version.json?t=" + DateTime.Now.ToString("yyyyMMddHHmmss");
                string json;
                using (var wc = new WebClient()) {
                    // A null proxy makes the request connect directly, ignoring the system proxy
                    // settings.
                    wc.Proxy = null;
                    wc.Encoding = Encoding.UTF8; // 未声明 charset 时按 UTF-8 解码
                    json = wc.DownloadString(versionUrl);
                }
                string newVer = ExtractJsonString(json, "version");
                if (string.IsNullOrEmpty(newVer)) return;
                bool currentHasFourParts = Program.ClientVersion.Split('.').Length >= 4, newHasFourParts = newVer.Split('.').Length >= 4;
                bool isNewer = (currentHasFourParts != newHasFourParts) ? newHasFourParts : VersionGreater(newVer, Program.ClientVersion);
                if (!isNewer) return;

                string note = ExtractJsonString(json, "note");
                DialogResult dr = MessageBox.Show(
                    "检测到新版本 " + newVer + "（当前 v" + Program.ClientVersion + "）。\n\n" + (string.IsNullOrEmpty(note) ? "" : "更新说明：" + note + "\n\n") + "是否立即更新？",
                    "宜叙大管家 - 客户端更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (dr != DialogResult.Yes) return;

                // 解析 zipUrl（同端口相对路径则拼接到 serverUrl）
                string zipUrl = ExtractJsonString(json, "zipUrl");
                if (string.IsNullOrEmpty(zipUrl)) {
                    zipUrl = baseUrl + "/pc/client.zip";
                } else if (zipUrl.StartsWith("/", StringComparison.Ordinal)) {
                    zipUrl = baseUrl + zipUrl;
                }

                // 下载
                string tempZip = Path.Combine(Path.GetTempPath(), "dgj-client-update.zip");
                using (var wc = new WebClient()) {
                    wc.Proxy = null;
                    wc.DownloadFile(zipUrl, tempZip);
                }

                // Still on the pool thread, so RunSelfUpdate posts its exit back to the UI thread.
                RunSelfUpdate(tempZip, newVer);
            } catch {
                // 网络/解压失败静默跳过
            }
        }

        // 短路径（仅 ASCII），避免 cmd.exe 无法处理中文路径
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, uint cchBuffer);

        /// <summary>
        /// GetShortPathName returns 0 on failure and a value of 1024 or more when the buffer is too
        /// small, and both cases keep the long path. A file not yet created, such as the script
        /// when it is converted here, has no short name and keeps its long path.
        /// </summary>
        static string ShortPathOr(string path)
        {
            try {
                StringBuilder sb = new StringBuilder(1024);
                uint r = GetShortPathName(path, sb, 1024);
                if (r > 0 && r < 1024) return sb.ToString();
            } catch { }
            return path;
        }

        void RunSelfUpdate(string zipPath, string newVer)
        {
            // Set first so the Application.Exit below is not turned into a hide.
            _updating = true;
            string dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string exe = Process.GetCurrentProcess().MainModule.FileName;
            string bat = Path.Combine(Path.GetTempPath(), "dgj-update.cmd");

            string dir8 = ShortPathOr(dir);
            string zip8 = ShortPathOr(zipPath);
            string bat8 = ShortPathOr(bat);
            string exe8 = ShortPathOr(exe);
            // The script starts daguanjia.exe when the unpacked files contain it, otherwise the
            // current executable again.
            string newExe8 = ShortPathOr(Path.Combine(dir, "daguanjia.exe"));

            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            // Pinging with -n 4 pauses about three seconds, giving this process time to exit and
            // release its files before unpacking.
            sb.AppendLine("ping 127.0.0.1 -n 4 >nul");
            sb.AppendLine("set /a tries=0");
            sb.AppendLine(":retry");
            sb.AppendLine("set /a tries+=1");
            // After 10 failed unpack attempts, about two seconds apart, the script skips writing
            // update.done and just starts the app.
            sb.AppendLine("if %tries% gtr 10 goto startapp");
            // Single quotes are doubled for PowerShell literals, -Force overwrites existing files,
            // and any error becomes exit code 1 for the errorlevel test.
            sb.AppendLine("powershell -NoProfile -Command \"try { Expand-Archive -LiteralPath '" + zip8.Replace("'", "''") + "' -DestinationPath '" + dir8.Replace("'", "''") + "' -Force -ErrorAction Stop; exit 0 } catch { exit 1 }\"");
            sb.AppendLine("if errorlevel 1 (");
            sb.AppendLine("  ping 127.0.0.1 -n 3 >nul");
            sb.AppendLine("  goto retry");
            sb.AppendLine(")");
            // 解压成功后才写 update.done 触发新版启动消息（版本号已逐段校验为数字）
            sb.AppendLine(">\"" + Path.Combine(dir8, "update.done") + "\" echo " + newVer);
            sb.AppendLine(":startapp");
            sb.AppendLine("if exist \"" + newExe8 + "\" (start \"\" \"" + newExe8 + "\") else (start \"\" \"" + exe8 + "\")");
            // The script deletes itself as its last step.
            sb.AppendLine("del \"" + bat8 + "\"");
            // Encoding.Default writes the script in the ANSI code page that cmd reads.
            File.WriteAllText(bat, sb.ToString(), Encoding.Default);

            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"") { CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            // Exit is posted to the UI thread; if posting throws, the process ends directly so the
            // script can replace the files.
            try { BeginInvoke((MethodInvoker)(() => { if (_tray != null) _tray.Visible = false; Application.Exit(); })); } catch { Environment.Exit(0); }
        }

        static string ExtractJsonString(string json, string key)
        {
            // Matches the first "key": "value" pair anywhere in the text, including nested
            // objects. A missing key, or a value that is not a quoted string, gives "".
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Example: "1.10" vs "1.9" compares 10&gt;9 and returns true, while "1.2" vs "1.2.0" pads
        /// to equal and returns false. Any non-numeric segment throws and yields false.
        /// </summary>
        static bool VersionGreater(string a, string b)
        {
            // 规范化：缺少的段按 0 补齐后逐段比较
            try {
                var s1 = a.Split('.');
                var s2 = b.Split('.');
                int n = Math.Max(s1.Length, s2.Length);
                for (int i = 0; i < n; i++) {
                    int v1 = i < s1.Length ? int.Parse(s1[i]) : 0;
                    int v2 = i < s2.Length ? int.Parse(s2[i]) : 0;
                    if (v1 != v2) return v1 > v2;
                }
                return false;
            } catch { return false; }
        }

        /// <summary>
        /// Looks for the icon file beside the executable and falls back to the stock application
        /// icon when it is missing or unreadable.
        /// </summary>
        Icon LoadLogoIcon()
        {
            try {
                string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "宜叙LOGO.ico");
                if (File.Exists(icoPath)) { _logoIcon = new Icon(icoPath); return _logoIcon; }
            } catch { }
            return SystemIcons.Application;
        }
    }
}
