using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the process's environment (the XDG folders below), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DGJ.Tests
{
    static class TestHome
    {
        // A temporary home: Mono reads HOME once per process, but takes ApplicationData and
        // LocalApplicationData from XDG_CONFIG_HOME and XDG_DATA_HOME on every call.
        public static string Create()
        {
            string home = Path.Combine(Path.GetTempPath(), "dgj-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
            return home;
        }

        public static string ConfigFile(string home)
        {
            return Path.Combine(home, ".config", "RennoFen", "Daguanjia", "config.ini");
        }

        public static void WriteConfig(string home, string serverUrl)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile(home)));
            File.WriteAllText(ConfigFile(home), serverUrl);
        }

        public static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            var flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;
            return type.GetMethod(method, flags).Invoke(target is Type ? null : target, args);
        }

        public static T Field<T>(object target, string name)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            return (T)target.GetType().GetField(name, flags).GetValue(target);
        }

        // Runs the form's messages, as Application.Run would, until done() or ten seconds pass.
        public static void Pump(Func<bool> done)
        {
            for (var until = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < until; Thread.Sleep(20))
                Application.DoEvents();
        }
    }
}
