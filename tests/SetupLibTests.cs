/*
 * Checks SetupLib's helpers on the machine running the tests: the process wrapper's check box,
 * server-name handling, registry reads and architecture detection. The registry test writes to
 * Mono's file-based registry, and the architecture test asks uname.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DatabaseSynchronizer.Tests
{
    public class SetupLibTests
    {
        [Fact]
        public void MyProcessCarriesItsCheckBoxToTheExitedHandler()
        {
            var done = new ManualResetEvent(false);
            var p = new MyProcess(new CheckBox());
            p.StartInfo = new ProcessStartInfo("true") { UseShellExecute = false };
            // Without EnableRaisingEvents, Exited is not raised. "true" exits at once, and the
            // wait gives up after ten seconds.
            p.EnableRaisingEvents = true;
            p.Exited += (s, e) => { ((MyProcess)s).chk.Checked = true; done.Set(); };
            p.Start();
            Assert.True(done.WaitOne(10000));
            Assert.True(p.chk.Checked);
        }

        [Fact]
        public void LocalhostIsThisServerAndBecomesLocal()
        {
            SetupLib.Server = "localhost";
            Assert.True(SetupLib.IsThisServer());
            // IsThisServer rewrites a local Server name to "(LOCAL)".
            Assert.Equal("(LOCAL)", SetupLib.Server);
            // An unresolvable host gives false, not an exception.
            Assert.False(SetupLib.IsLocalIpAddress("no-such-host.invalid"));
        }

        [Fact]
        public void RegistryKeysAndValuesAreRead()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // A fresh temporary directory for each run keeps keys from other runs out of the
            // listing.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", dir);
            Registry.LocalMachine.CreateSubKey(@"Software\DsTest\A").SetValue("Version", "1.2");
            Registry.LocalMachine.CreateSubKey(@"Software\DsTest\B").Close();
            // Keys are lowercased and sorted, so neither key case nor order matters.
            var keys = SetupLib.GetInstalledSoftwares(@"Software\DsTest").Select(k => k.ToLower()).OrderBy(k => k);
            Assert.Equal(new[] { "a", "b" }, keys);
            Assert.Equal("1.2", SetupLib.GetRegistryValue(@"Software\DsTest\A", "Version"));
            Assert.Null(SetupLib.GetRegistryValue(@"Software\DsTest\A", "Missing"));
        }

        [Fact]
        public void ArchitectureFollowsTheMachine()
        {
            var uname = Process.Start(new ProcessStartInfo("uname", "-m") { UseShellExecute = false, RedirectStandardOutput = true });
            var machine = uname.StandardOutput.ReadToEnd().Trim();
            // Only x86_64 maps to X64, and any other machine expects Unknown.
            var expected = machine == "x86_64" ? SetupLib.eOperatingSystem.X64 : SetupLib.eOperatingSystem.Unknown;
            Assert.Equal(expected, SetupLib.DeterminateOperatingSystem());
        }
    }
}
