using System;
using System.Windows;
using System.Windows.Markup;

namespace CylaNia.Setup
{
    /// <summary>
    /// Entry point: installs or uninstalls silently with <c>/silent</c>, otherwise shows the wizard.
    /// A copy without the app in its archive is the uninstaller.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            var options = SetupArgs.Parse(args);
            var payload = Payload.Read();
            // A copy whose archive lacks the app always uninstalls, with or without /uninstall.
            var uninstallMode = options.Uninstall || !payload.HasApp;

            int exitCode;
            if (options.Silent)
            {
                // Silent runs show no UI and report only through the exit code: 0 for success, 1
                // for failure.
                exitCode = uninstallMode ? UninstallSilently(options) : InstallSilently(payload, options);
            }
            else
            {
                var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                using (var stream = typeof(Program).Assembly.GetManifestResourceStream("Dark.xaml"))
                    app.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(stream));

                var window = new SetupWindow(payload, options, uninstallMode);
                app.Run(window);
                exitCode = window.ExitCode;
            }

            // Runs last in both modes, so the deleting shell starts just before this process
            // exits. It only does something after Uninstall ran from the installed Uninstall.exe.
            Installer.RunPendingSelfDelete();
            return exitCode;
        }

        static int InstallSilently(Payload payload, SetupArgs options)
        {
            if (Installer.SystemProblem() is not null)
                return 1;

            var installed = Installer.FindInstalled();
            var choice = new InstallChoice
            {
                Folder          = options.Folder ?? installed?.Folder ?? Installer.DefaultFolder,
                DesktopShortcut = !options.NoDesktop && (installed?.DesktopShortcut ?? true),
            };

            try
            {
                // Running copies are closed first so that Replace isn't fighting file locks.
                Installer.CloseCopies(Installer.RunningCopies(choice.Folder));
                Installer.Install(payload, choice, (_, _) => { });
                if (options.Launch)
                    Installer.Launch(choice.Folder);
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        static int UninstallSilently(SetupArgs options)
        {
            var installed = Installer.FindInstalled();
            // Nothing installed counts as success, so a repeated silent uninstall returns 0.
            if (installed is null)
                return 0;

            try
            {
                Installer.CloseCopies(Installer.RunningCopies(installed.Folder));
                Installer.Uninstall(installed, options.RemoveData, (_, _) => { });
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }
    }
}
