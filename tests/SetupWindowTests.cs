/*
 * Checks the setup window's private static helpers and its embedded resources without starting
 * WPF. Call finds each helper by name through reflection and returns a boxed result that the tests
 * cast. TempDir gives each file-system test its own folder, and a finally block deletes that
 * folder recursively.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using SkidHubSetup;
using Xunit;

namespace SkidHubSetup.Tests
{
    // WPF can't run here, so the window's static rules are called by reflection and its
    // resources read as they are built into the program.
    public class SetupWindowTests
    {
        /// <summary>
        /// Only non-public static methods are found, so a renamed or instance method makes
        /// GetMethod return null and the call fails.
        /// </summary>
        static object Call(string name, params object[] args) =>
            typeof(SetupWindow).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        /// <summary>
        /// The "N" GUID format keeps folder names unique, so tests running in parallel never share
        /// files.
        /// </summary>
        static string TempDir() => Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "skidhub-test-" + Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public void Compare_picks_update_open_or_older()
        {
            Assert.True((int)Call("Compare", "0.1.12", "0.0.9") > 0);
            Assert.Equal(0, (int)Call("Compare", "0.1.12", "0.1.12"));
            // Missing trailing segments count as zero, so "1.2" equals "1.2.0".
            Assert.Equal(0, (int)Call("Compare", "1.2", "1.2.0"));
            Assert.True((int)Call("Compare", "0.1.12", "0.2.0") < 0);
            // A non-numeric segment such as "x" compares like 0 here, so "1.x.0" equals "1.0".
            Assert.Equal(0, (int)Call("Compare", "1.x.0", "1.0"));
        }

        [Fact]
        public void DirSize_adds_nested_files_and_is_zero_for_a_missing_folder()
        {
            string dir = TempDir();
            try
            {
                File.WriteAllBytes(Path.Combine(dir, "a.bin"), new byte[100]);
                Directory.CreateDirectory(Path.Combine(dir, "sub", "deeper"));
                File.WriteAllBytes(Path.Combine(dir, "sub", "deeper", "b.bin"), new byte[23]);
                // Expecting 100 + 23 = 123 proves the size includes files two folders down.
                Assert.Equal(123L, (long)Call("DirSize", dir));
                // A missing folder must yield 0 rather than throw.
                Assert.Equal(0L, (long)Call("DirSize", Path.Combine(dir, "missing")));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void The_program_carries_the_window_and_the_logo()
        {
            var asm = typeof(SetupWindow).Assembly;
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            XDocument doc;
            using (var s = asm.GetManifestResourceStream("Setup.xaml")) doc = XDocument.Load(s);
            Assert.Equal("Window", doc.Root.Name.LocalName);
            // ToDictionary throws on a repeated x:Name, so duplicate names also fail this test.
            var named = doc.Descendants().Where(e => e.Attribute(x + "Name") != null)
                           .ToDictionary(e => (string)e.Attribute(x + "Name"), e => e.Name.LocalName);
            foreach (var (name, type) in new[]
            {
                ("Root", "Grid"), ("Logo", "Image"), ("Status", "TextBlock"), ("Detail", "TextBlock"),
                ("Version", "TextBlock"), ("PathText", "TextBlock"), ("PathRow", "Border"), ("Bar", "Border"),
                ("BarFill", "Border"), ("Primary", "Button"), ("Secondary", "Button"), ("Close", "Button"),
                ("Change", "Button"),
            })
            {
                Assert.True(named.TryGetValue(name, out var found), name + " is missing");
                Assert.Equal(type, found);
            }
            Assert.NotNull(asm.GetManifestResourceStream("logo.png"));
        }

        [Fact]
        public void ExtractPayload_writes_the_embedded_installer()
        {
            string dir = TempDir();
            try
            {
                string exe = Path.Combine(dir, "inner.exe");
                Call("ExtractPayload", exe);
                var bytes = File.ReadAllBytes(exe);
                // "MZ" opens every Windows executable, and the length check rejects an empty or
                // cut-short write.
                Assert.True(bytes.Length > 1024);
                Assert.Equal("MZ", System.Text.Encoding.ASCII.GetString(bytes, 0, 2));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
