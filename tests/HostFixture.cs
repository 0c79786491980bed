using System;
using System.Diagnostics;
using System.IO;
using GK2Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GK2MoveBuilding.Tests
{
    // The plug-in keeps its state in static classes, so it is loaded once, through the host
    // program's loader, and every test shares that host; each test starts a new game.
    public sealed class HostFixture
    {
        public readonly Host Host;
        public readonly string Root;
        public readonly string BootLog;

        public HostFixture()
        {
            Root = NewRoot();
            Host = new Host(Root);
            BootLog = Host.Run("");
        }

        public static string NewRoot()
        {
            var root = Path.Combine(Path.GetTempPath(), "gk2mb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        // The host program as its own process, for what must start fresh: an old config file,
        // an optional mod loaded before the plug-in.
        public static string RunProcess(string root, string script, params string[] with)
        {
            string file = Path.Combine(root, "script.txt");
            File.WriteAllText(file, script);
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GK2Host.dll"));
            psi.ArgumentList.Add("--root");
            psi.ArgumentList.Add(root);
            foreach (var w in with) { psi.ArgumentList.Add("--with"); psi.ArgumentList.Add(w); }
            psi.ArgumentList.Add(file);
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                string errors = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, errors);
                return output + errors;
            }
        }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
