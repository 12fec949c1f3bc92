using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace CylaNia.Setup
{
    /// <summary>What the setup found installed for this user (HKCU).</summary>
    sealed class Installed
    {
        public string Folder { get; set; } = "";
        public string Version { get; set; } = "";
        public bool DesktopShortcut { get; set; }
    }

    /// <summary>The wizard's choices. Per-user install — no administrator rights needed.</summary>
    sealed class InstallChoice
    {
        public string Folder { get; set; } = "";
        public bool DesktopShortcut { get; set; } = true;
    }

    /// <summary>
    /// The setup's brain: copying, shortcuts, registration in HKCU, repair and removal.
    /// Everything installs per user, so no administrator rights are needed.
    /// </summary>
    static class Installer
    {
        public const string AppName = "CylaNia";
        public const string AppExe  = "CylaNia.exe";
        public const string UninstallExe = "Uninstall.exe";

        /// <summary>The Add/Remove Programs key for this user: HKCU\…\Uninstall\CylaNia.</summary>
        const string UninstallKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName;

        const string Description = "Share your PC with a friend";
        public static string Version { get; } = FormatVersion(
            typeof(Installer).Assembly.GetName().Version);

        /// <summary>Set when the running uninstaller must delete itself after exiting.</summary>
        static string? selfDeleteFolder;

        // ---- paths -------------------------------------------------------------

        static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>The default install folder: %LocalAppData%\Programs\CylaNia.</summary>
        public static string DefaultFolder => Path.Combine(LocalAppData, "Programs", AppName);

        /// <summary>Settings and saved reports — the app's own AppData folder, not the install folder.</summary>
        public static string DataFolder => Path.Combine(LocalAppData, AppName);

        public static string StartMenuShortcut => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk");

        public static string DesktopShortcut => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");

        // ---- detection ----------------------------------------------------------

        /// <summary>Why the app can't run here, or null if it can.</summary>
        public static string? SystemProblem()
        {
            // Checked before the version, so 32-bit Windows 10 gets the 64-bit message.
            if (!Environment.Is64BitOperatingSystem)
                return "CylaNia needs 64-bit Windows 10 or 11.";
            if (Environment.OSVersion.Version.Major < 10)
                return "CylaNia needs Windows 10 or 11.";
            return null;
        }

        /// <summary>
        /// The existing installation, if any. The uninstall key takes precedence — that's
        /// where the previous setup recorded its folder — and the default folder is the fallback.
        /// </summary>
        public static Installed? FindInstalled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
                // Only a non-empty InstallLocation counts. Any registry error falls through to the
                // default-folder check. A missing DesktopShortcut value counts as on.
                if (key?.GetValue("InstallLocation") is string folder && folder.Length > 0)
                    return new Installed
                    {
                        Folder          = folder,
                        Version         = key.GetValue("DisplayVersion") as string ?? "",
                        DesktopShortcut = (key.GetValue("DesktopShortcut") as int? ?? 1) != 0,
                    };
            }
            catch { }

            // Fallback without a registration: the version stays empty, and the desktop choice is
            // inferred from whether the .lnk exists.
            return File.Exists(Path.Combine(DefaultFolder, AppExe))
                ? new Installed { Folder = DefaultFolder, DesktopShortcut = File.Exists(DesktopShortcut) }
                : null;
        }

        /// <summary>The copies of the app running from the install folder ("close the app to update it").</summary>
        public static List<Process> RunningCopies(string folder)
        {
            var result = new List<Process>();
            // GetProcessesByName takes the name without ".exe". Name matches are then narrowed by
            // image path, so copies run from another folder keep running. Non-matches are disposed
            // here; the caller owns and must dispose the returned ones.
            foreach (var process in Process.GetProcessesByName(AppName))
            {
                var path = ImagePath(process.Id);
                if (path is not null && IsInside(path, folder))
                    result.Add(process);
                else
                    process.Dispose();
            }

            return result;
        }

        /// <summary>Asks those processes to close and waits up to five seconds; kills them if they don't — the files can't be replaced while they run.</summary>
        public static void CloseCopies(IEnumerable<Process> processes)
        {
            foreach (var process in processes)
            {
                try
                {
                    // A process without a main window can't be asked to close, so it goes straight
                    // to Kill. One process can take up to ten seconds.
                    if (!process.HasExited && process.MainWindowHandle != IntPtr.Zero)
                    {
                        process.CloseMainWindow();
                        process.WaitForExit(5000);
                    }

                    if (!process.HasExited)
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                }
                catch (Exception)
                {
                    // It probably ended on its own between the check and this point —
                    // but if not, we'll find out when the copy can't be replaced.
                }
                finally
                {
                    // Disposed even when closing failed, so the caller must not reuse these
                    // Process objects.
                    process.Dispose();
                }
            }
        }

        // ---- install ------------------------------------------------------------

        /// <summary>
        /// Full install — used both for installing and for repairing (same files, same registration):
        /// copying (with progress), the uninstaller, shortcuts and the registry entry.
        /// </summary>
        public static void Install(Payload payload, InstallChoice choice, Action<double, string> report)
        {
            var folder = choice.Folder;
            Directory.CreateDirectory(folder);

            // Only reached when the archive carries the app (Program installs only when HasApp is
            // true), so the app entry is never null here.
            var entries = new List<Payload.Entry> { payload.Find(AppExe)! };
            // The archive carries the current uninstaller — Uninstall.exe can't carry itself.
            var uninstaller = payload.Find(UninstallExe);
            if (uninstaller is not null) entries.Add(uninstaller);

            var total = entries.Sum(e => e.Length);
            // Copying fills the first 90% of the bar, by bytes across all entries: 30 MB done of
            // 40 MB shows 0.675. The rest is split between shortcuts and registration.
            long done = 0;
            foreach (var entry in entries)
            {
                var target = Path.Combine(folder, entry.Name);
                // Each file is extracted next to its target as ".new" and only swapped in after
                // the hash check passes, so a damaged or interrupted extraction never overwrites
                // the installed copy.
                var temp   = target + ".new";
                report(done / (double)total * 0.9, "Copying " + entry.Name + "…");
                payload.Extract(entry, temp, copied =>
                {
                    // done lives outside the loop, so it keeps counting across entries instead of
                    // restarting for each file.
                    done += copied;
                    report(done / (double)total * 0.9, "Copying " + entry.Name + "…");
                });
                Replace(temp, target);
            }

            // Without an uninstaller in the archive, the setup file itself becomes the uninstaller.
            if (uninstaller is null)
                File.Copy(payload.File, Path.Combine(folder, UninstallExe), true);

            report(0.93, "Creating shortcuts…");
            var exe = Path.Combine(folder, AppExe);
            Shortcut.Create(StartMenuShortcut, exe, folder, Description);
            // Deleting when unticked means a repair with the box cleared also removes an older
            // desktop shortcut.
            if (choice.DesktopShortcut) Shortcut.Create(DesktopShortcut, exe, folder, Description);
            else Delete(DesktopShortcut);

            report(0.97, "Adding it to Settings › Apps…");
            // Counts only the archive entries, not the setup file copied in as the uninstaller.
            Register(choice, entries.Sum(e => e.Length));
            report(1.0, "Done");
        }

        /// <summary>Writes the per-user Uninstall entry — name, version, publisher, sizes and the uninstall commands.</summary>
        static void Register(InstallChoice choice, long bytes)
        {
            var exe = Path.Combine(choice.Folder, UninstallExe);
            var quotedExe = Quote(exe);
            // CreateSubKey opens an existing key, so a reinstall or repair overwrites the values
            // in place.
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", AppName);
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", "TorraTra");
            key.SetValue("Comments", Description);
            key.SetValue("DisplayIcon", Path.Combine(choice.Folder, AppExe) + ",0");
            key.SetValue("InstallLocation", choice.Folder);
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            // Quoted so that an install path containing spaces still parses as one command.
            key.SetValue("UninstallString", quotedExe);
            key.SetValue("QuietUninstallString", quotedExe + " --silent");
            // Stored in KB: 5,242,880 bytes gives 5120.
            key.SetValue("EstimatedSize", (int)(bytes / 1024), RegistryValueKind.DWord);
            // NoModify and NoRepair leave only the uninstall option in Settings.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // FindInstalled reads this back, so a later silent install keeps the user's desktop
            // choice.
            key.SetValue("DesktopShortcut", choice.DesktopShortcut ? 1 : 0, RegistryValueKind.DWord);
        }

        // ---- run & uninstall -----------------------------------------------------

        /// <summary>Starts the installed app from the install folder.</summary>
        public static void Launch(string folder)
        {
            var info = new ProcessStartInfo(Path.Combine(folder, AppExe))
            {
                UseShellExecute  = true,
                WorkingDirectory = folder,
            };
            Process.Start(info)?.Dispose();
        }

        /// <summary>Removes the shortcuts and the registration, then the files — and the app's own AppData data, if asked to.</summary>
        public static void Uninstall(Installed installed, bool removeData, Action<double, string> report)
        {
            var folder = installed.Folder;
            report(0.1, "Removing shortcuts…");
            // Delete throws on a locked file, and that ends the uninstall here, leaving every
            // later step undone.
            Delete(StartMenuShortcut);
            Delete(DesktopShortcut);

            report(0.3, "Removing it from Settings › Apps…");
            // Passing false makes a repeated uninstall succeed when the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);

            report(0.5, "Removing files…");
            // Only known names are removed. The ".new" files are leftovers from an interrupted
            // install.
            foreach (var file in new[] { AppExe, AppExe + ".new", UninstallExe + ".new" })
                Delete(Path.Combine(folder, file));

            // The running uninstaller goes last, through a detached shell (see below).
            var self = Path.Combine(folder, UninstallExe);
            // A running exe can't delete itself. When this process is the installed Uninstall.exe,
            // deletion is postponed to RunPendingSelfDelete, which runs when Main returns.
            if (string.Equals(Path.GetFullPath(Payload.SelfPath), Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase))
                selfDeleteFolder = folder;
            else
            {
                Delete(self);
                // Removes the folder only when nothing else remains in it.
                TryRemoveEmptyFolder(folder);
            }

            if (removeData && Directory.Exists(DataFolder))
            {
                report(0.8, "Removing settings and saved reports…");
                Directory.Delete(DataFolder, recursive: true);
            }

            report(1.0, "Done");
        }

        /// <summary>
        /// After a self-uninstall — removes the uninstaller itself and then the folder. An exe
        /// can't delete itself, so a detached shell waits a moment for the process to exit.
        /// </summary>
        public static void RunPendingSelfDelete()
        {
            var folder = selfDeleteFolder;
            if (folder is null) return;

            var self = Path.Combine(folder, UninstallExe);
            // ping sends three echoes about a second apart, giving the uninstaller roughly two
            // seconds to exit before del runs. rmdir without /s removes the folder only if it is
            // empty, so files the user left there stay.
            var script = "/c ping 127.0.0.1 -n 3 > nul & del /f /q " + Quote(self) + " & rmdir " + Quote(folder);
            try
            {
                var info = new ProcessStartInfo("cmd.exe", script)
                {
                    UseShellExecute  = false,
                    CreateNoWindow   = true,
                    WindowStyle      = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetTempPath(),
                };
                // Errors are swallowed because the uninstall itself has already finished. The
                // uninstaller is simply left behind.
                Process.Start(info)?.Dispose();
            }
            catch (Exception)
            {
            }
        }

        // ---- helpers ---------------------------------------------------------

        /// <summary>Replaces the file with a copy already in place; tolerant of a brief lock (the app exiting, antivirus).</summary>
        static void Replace(string temp, string target)
        {
            // Up to 10 attempts, 300 ms apart (about 2.7 s), before giving up and removing the
            // ".new" copy.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(temp, target);
                    return;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    if (attempt >= 10)
                    {
                        Delete(temp);
                        throw new IOException(Path.GetFileName(target) + " is in use. Close CylaNia (also a copy running as administrator) and try again.", ex);
                    }
                    Thread.Sleep(300);
                }
            }
        }

        /// <summary>
        /// A missing file is a no-op. Lock and access errors are rethrown with the path included.
        /// </summary>
        static void Delete(string file)
        {
            try
            {
                if (File.Exists(file)) File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new IOException("Could not delete " + file + ": " + ex.Message, ex);
            }
        }

        static void TryRemoveEmptyFolder(string folder)
        {
            try
            {
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
            }
            catch (Exception)
            {
                // Not empty or still in use — leave it.
            }
        }

        static bool IsInside(string path, string folder)
        {
            // The trailing separator stops a sibling folder from matching: C:\Apps\CylaNia2\x.exe
            // is not inside C:\Apps\CylaNia.
            var prefix = Path.GetFullPath(folder).TrimEnd('\\') + '\\';
            return Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        static string Quote(string path) => "\"" + path + "\"";

        static string FormatVersion(Version? version) => version is null
            ? "1.0.0"
            : (version.Revision > 0 ? version.ToString(4) : version.ToString(3));

        // ---- the image path of a given process ------------------------------------

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>Full path of a process's image, or null (no rights, already ended). Asking with limited info is enough for any process of ours.</summary>
        static string? ImagePath(int processId)
        {
            // Limited-information access is enough to read the image path and is granted more
            // often than full query access. The handle is closed in finally.
            var handle = OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, processId);
            if (handle == IntPtr.Zero) return null;
            try
            {
                var buffer = new StringBuilder(1024);
                // size goes in as the buffer capacity and comes back as the number of characters
                // written, so a path longer than 1024 characters yields null.
                var size   = buffer.Capacity;
                return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
            }
            finally
            {
                CloseHandle(handle);
            }
        }
    }
}
