/*
 * Installs a desktop client for the current user from resources embedded in the running assembly,
 * shown in a small progress window. Program opens the form, and its Shown event runs the whole
 * install synchronously on the UI thread; SetStep pumps messages so the label and progress bar
 * repaint between steps. Install stops running client processes, copies each embedded payload into
 * a per-user folder, writes a config file only if none exists, creates desktop and Start menu
 * shortcuts and writes an uninstall batch script. On success the user is offered a launch of the
 * client. On any exception the user sees a message and the process exits with code 1.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace DGJSetup
{
    internal static class Program
    {
        /// <summary>
        /// WinForms and the COM shell object used in CreateShortcut both need a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }
    }

    internal class SetupForm : Form
    {
        private const string ServerUrl = "https://app.example/daguanjia";
        private Label _label;
        private ProgressBar _progress;

        /// <summary>
        /// Each pair maps an embedded resource suffix (index 0) to the file name written into the
        /// install folder (index 1), and the array order sets the order of the progress steps.
        /// </summary>
        private static readonly string[][] PayloadFiles = {
            new[] {"dgj.exe", "宜叙大管家.exe"},
            new[] {"daguanjia.exe", "daguanjia.exe"},
            new[] {"wv2core.dll", "Microsoft.Web.WebView2.Core.dll"},
            new[] {"wv2winforms.dll", "Microsoft.Web.WebView2.WinForms.dll"},
            new[] {"wv2loader.dll", "WebView2Loader.dll"},
            new[] {"logo.ico", "宜叙LOGO.ico"},
        };

        public SetupForm()
        {
            Text = "宜叙大管家 - 电脑版安装";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 140);
            Font = new Font("Microsoft YaHei", 9f);

            _label = new Label();
            _label.Text = "正在准备安装...";
            _label.Dock = DockStyle.Fill;
            _label.TextAlign = ContentAlignment.MiddleCenter;
            _progress = new ProgressBar();
            _progress.Dock = DockStyle.Bottom;
            _progress.Height = 18;
            _progress.Minimum = 0;
            _progress.Maximum = 100;
            Controls.Add(_label);
            Controls.Add(_progress);

            // Starting on Shown rather than in the constructor lets the window appear before the
            // blocking install begins.
            Shown += delegate { RunInstall(); };
        }

        private void RunInstall()
        {
            try {
                Install();
                // Install leaves the bar at 80 after copying the payload, and this fills the rest.
                _progress.Value = 100;
                _label.Text = "安装完成！";
                DialogResult dr = MessageBox.Show(
                    "安装完成！\n\n桌面已生成「宜叙大管家」图标，双击即可使用。\n登录与手机版同一账号，数据云端互通。\n\n是否立即启动？",
                    "安装完成", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (dr == DialogResult.Yes) LaunchClient();
                Application.Exit();
            } catch (Exception ex) {
                MessageBox.Show("安装失败：" + ex.Message, "安装", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Environment.Exit leaves without returning to the message loop, so the form does
                // not stay open, and exit code 1 marks the failure.
                Environment.Exit(1);
            }
        }

        private void Install()
        {
            string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalnonexDaguanjia");
            Directory.CreateDirectory(installDir);
            string exePath = Path.Combine(installDir, "宜叙大管家.exe");

            // 关闭正在运行的客户端，避免文件占用
            SetStep("正在关闭正在运行的客户端...");
            // Stops processes under the names of the two executables about to be overwritten. Kill
            // errors are swallowed and each wait is capped at 3 seconds, so a file that is still
            // locked shows up later as an exception from File.Create.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("宜叙大管家")) {
                try { p.Kill(); p.WaitForExit(3000); } catch { }
            }
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("daguanjia")) {
                try { p.Kill(); p.WaitForExit(3000); } catch { }
            }

            Assembly asm = Assembly.GetExecutingAssembly();
            for (int i = 0; i < PayloadFiles.Length; i++) {
                SetStep("正在安装文件 " + PayloadFiles[i][1] + " ...");
                string dest = Path.Combine(installDir, PayloadFiles[i][1]);
                // A resource name is the fixed prefix plus the suffix, and a missing one aborts
                // through the catch in RunInstall.
                using (Stream s = asm.GetManifestResourceStream("DGJSetup.payload." + PayloadFiles[i][0]))
                {
                    if (s == null) throw new Exception("安装数据缺失：" + PayloadFiles[i][0]);
                    // File.Create overwrites an existing file, so a reinstall replaces the earlier
                    // copies.
                    using (FileStream f = File.Create(dest)) s.CopyTo(f);
                }
                // Copying fills the first 80% of the bar. With six files, integer division gives
                // 13, 26, 40, 53, 66 and 80.
                _progress.Value = (i + 1) * 80 / PayloadFiles.Length;
            }

            SetStep("正在写入服务器配置...");
            string cfgDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RennoFen", "Daguanjia");
            Directory.CreateDirectory(cfgDir);
            string cfg = Path.Combine(cfgDir, "config.ini");
            // The file is written only when absent, so an edited server address survives a
            // reinstall, and UTF8Encoding(false) writes no byte-order mark.
            if (!File.Exists(cfg)) File.WriteAllText(cfg, ServerUrl, new UTF8Encoding(false));

            SetStep("正在创建桌面图标...");
            string icoPath = Path.Combine(installDir, "宜叙LOGO.ico");
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // exePath is the renamed first payload file, so the shortcut points at a file the loop
            // above has just written.
            CreateShortcut(Path.Combine(desktop, "宜叙大管家.lnk"), exePath, installDir, icoPath);

            string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            CreateShortcut(Path.Combine(programs, "宜叙大管家.lnk"), exePath, installDir, icoPath);

            // 卸载脚本
            SetStep("正在完成安装...");
            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            // Code page 65001 lets the console read the UTF-8 text, and writing without a BOM
            // keeps stray bytes off the first line.
            sb.AppendLine("chcp 65001 >nul");
            sb.AppendLine("title 卸载 - 宜叙大管家电脑版");
            sb.AppendLine("echo 正在卸载宜叙大管家电脑版...");
            // Shortcut paths are written into the script as absolute paths fixed at install time.
            sb.AppendLine("del \"" + Path.Combine(desktop, "宜叙大管家.lnk") + "\" 2>nul");
            sb.AppendLine("del \"" + Path.Combine(programs, "宜叙大管家.lnk") + "\" 2>nul");
            // The install folder is given via %LOCALAPPDATA% to match the path built in Install;
            // the config folder under ApplicationData is not removed. The script lies in that folder,
            // so the rest runs on the same line: "(goto) 2>nul" ends the script without reading it again.
            sb.AppendLine("(goto) 2>nul & rmdir /s /q \"%LOCALAPPDATA%\\DalnonexDaguanjia\" & echo. & echo 卸载完成。 & pause");
            File.WriteAllText(Path.Combine(installDir, "卸载.bat"), sb.ToString(), new UTF8Encoding(false));
        }

        private void CreateShortcut(string lnkPath, string targetPath, string workDir, string iconPath)
        {
            // Binding late through the ProgID needs no compile-time COM reference. CreateShortcut
            // only builds the link object, and nothing reaches disk until Save.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            var shortcut = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
            Type st = shortcut.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { targetPath });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { workDir });
            st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { iconPath });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { "宜叙大管家电脑版" });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
        }

        private void LaunchClient()
        {
            // Rebuilds the same path that Install uses, and does nothing if the file is missing.
            string exePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DalnonexDaguanjia", "宜叙大管家.exe");
            if (File.Exists(exePath)) {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(exePath);
                psi.WorkingDirectory = Path.GetDirectoryName(exePath);
                System.Diagnostics.Process.Start(psi);
            }
        }

        private void SetStep(string text)
        {
            _label.Text = text;
            // DoEvents processes pending paint messages so the new text shows while the UI thread
            // is busy, and it also lets queued input run in the middle of the install.
            Application.DoEvents();
        }
    }
}
