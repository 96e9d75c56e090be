using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ASPxDemosUpdater;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ASPxDemosUpdater.Tests {
    /// <summary>
    /// A temporary folder that the tests lay out and the Updater runs on, as the host starts it.
    /// </summary>
    public sealed class Sandbox : IDisposable {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));

        public string this[string relativePath] => Path.Combine(Root, relativePath);

        public string Write(string relativePath, string text) {
            var path = this[relativePath];
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public string Read(string relativePath) => File.ReadAllText(this[relativePath]);

        /// <summary>
        /// Runs Install with DemosDir = Root/Demos, InstallDir = Root/Install and the given
        /// DemosName, and returns what it printed.
        /// </summary>
        public string Install(string demosName, bool log = true) {
            var args = new[] { "/InstallDir=" + this["Install"], "/DemosDir=" + this["Demos"], "/DemosName=" + demosName }
                .Concat(log ? new[] { "/LogtoConsole=true" } : new string[0]).ToArray();
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try {
                new Updater { Context = InstallHost.Program.CreateContext(args) }.Install(new Hashtable());
            } finally {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        readonly List<Tuple<string, string>> registryValues = new List<Tuple<string, string>>();

        /// <summary>
        /// Sets an HKEY_LOCAL_MACHINE value (Mono keeps it in files) until the sandbox is disposed.
        /// </summary>
        public void SetRegistryValue(string key, string name, string value) {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + key, name, value);
            registryValues.Add(Tuple.Create(key, name));
        }

        public void Dispose() {
            foreach(var value in registryValues)
                Registry.LocalMachine.OpenSubKey(value.Item1, true).DeleteValue(value.Item2);
            if(Directory.Exists(Root))
                Directory.Delete(Root, true);
        }
    }
}
