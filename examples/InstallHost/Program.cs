using System.Collections;
using System.Configuration.Install;
using System.Linq;
using ASPxDemosUpdater;

namespace InstallHost {
    /// <summary>
    /// Does InstallUtil's part for the Updater installer step: builds its Context from the
    /// command line (/InstallDir=... /DemosDir=... /DemosName=... /LogtoConsole=true) and calls Install.
    /// </summary>
    public static class Program {
        public static void Main(string[] args) {
            var updater = new Updater();
            updater.Context = CreateContext(args);
            updater.Install(new Hashtable());
        }

        /// <summary>
        /// Mono keeps a leading "/" in the keys and lower-cases the values, so the arguments go in
        /// without it and each value is set again as given.
        /// </summary>
        public static InstallContext CreateContext(string[] args) {
            var arguments = args.Select(a => a.TrimStart('/')).ToArray();
            var context = new InstallContext(null, arguments);
            foreach(var argument in arguments) {
                var pair = argument.Split(new[] { '=' }, 2);
                context.Parameters[pair[0]] = pair.Length > 1 ? pair[1] : string.Empty;
            }
            return context;
        }
    }
}
