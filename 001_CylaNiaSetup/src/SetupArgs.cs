using System.IO;

namespace CylaNia.Setup
{
    /// <summary>Command-line switches of the setup; matching ignores case and leading '-' or '/'.</summary>
    sealed class SetupArgs
    {
        public bool Uninstall { get; private set; }
        public bool Silent { get; private set; }
        public bool NoDesktop { get; private set; }
        public bool Launch { get; private set; }
        public bool RemoveData { get; private set; }

        /// <summary>Install folder override (<c>/dir</c> followed by the path).</summary>
        public string? Folder { get; private set; }

        public static SetupArgs Parse(string[] args)
        {
            var result = new SetupArgs();
            for (var i = 0; i < args.Length; i++)
            {
                // "--silent", "/Silent" and "-silent" all match the same switch. Unknown switches
                // are ignored.
                var arg = args[i].TrimStart('-', '/').ToLowerInvariant();
                switch (arg)
                {
                    case "uninstall":   result.Uninstall   = true; break;
                    case "silent" or "quiet" or "q" or "s": result.Silent = true; break;
                    case "no-desktop":  result.NoDesktop   = true; break;
                    case "launch":      result.Launch      = true; break;
                    case "remove-data": result.RemoveData  = true; break;
                    case "dir":
                        // A trailing "/dir" with no path is ignored. A relative path is resolved
                        // against the current directory.
                        if (i + 1 < args.Length)
                            result.Folder = Path.GetFullPath(args[++i]);
                        break;
                }
            }
            return result;
        }
    }
}
