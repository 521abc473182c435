/*
 * Runs Install twice by reflection in a fresh temporary home. The first run must copy every
 * embedded payload file byte for byte and write the default server URL to a missing config. The
 * second run must leave a hand-written config alone.
 */
using System;
using System.IO;
using System.Reflection;
using DGJSetup;
using Xunit;

namespace DGJ.Tests
{
    public class SetupTests
    {
        [Fact]
        public void InstallUnpacksPayloadAndWritesConfigOnlyWhenMissing()
        {
            string home = TestHome.Create();
            string installDir = Path.Combine(home, ".local", "share", "DalnonexDaguanjia");
            using (var form = new SetupForm()) {
                Install(form);
                // Each entry pairs a resource name under DGJSetup.payload with its install path
                // relative to installDir.
                var payload = TestHome.Field<string[][]>(form, "PayloadFiles");
                Assert.Equal(6, payload.Length);
                foreach (var file in payload)
                    using (var embedded = typeof(SetupForm).Assembly.GetManifestResourceStream("DGJSetup.payload." + file[0]))
                    using (var copy = new MemoryStream()) {
                        embedded.CopyTo(copy);
                        Assert.Equal(copy.ToArray(), File.ReadAllBytes(Path.Combine(installDir, file[1])));
                    }
                Assert.Equal("https://app.example/daguanjia", File.ReadAllText(TestHome.ConfigFile(home)));

                TestHome.WriteConfig(home, "http://mine.example");
                Install(form);
                Assert.Equal("http://mine.example", File.ReadAllText(TestHome.ConfigFile(home)));
            }
        }

        // Under Mono there is no COM, so the shortcut step alone throws; all before it must be done.
        static void Install(SetupForm form)
        {
            // Reflection wraps the exception, and the filter swallows it only for a
            // NotImplementedException raised in CreateShortcut, so any other failure still fails
            // the test.
            try {
                TestHome.Call(form, "Install");
            } catch (TargetInvocationException e) when (e.InnerException is NotImplementedException
                && e.InnerException.StackTrace.Contains("SetupForm.CreateShortcut")) { }
        }
    }
}
