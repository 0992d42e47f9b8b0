/*
 * Runs a WPF launcher window for the game folder and keeps a second copy from opening by holding a
 * named session mutex for the whole run. Before the window appears, Main finishes a release step
 * when release-manifest.json sits beside the game folder, and recovers textures when a pending
 * marker exists. The Launcher instance loads its window from embedded XAML and wires the buttons
 * to play, install, update, texture and folder actions. Those actions share four fields
 * (launching, installation, installationStatus, failure). Refresh reads them, along with the
 * process list and the files, to set button states and the status line. A one-second timer and
 * window activation also call Refresh.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PrecogEdition
{
public sealed class Launcher
{
    /// <summary>
    /// Full path of the game folder. Every file check and folder open resolves against it, and its
    /// parent is treated as the package folder that may hold release-manifest.json.
    /// </summary>
    readonly string root;
    readonly Window window;
    readonly DispatcherTimer timer;
    /// <summary>
    /// True while a game start or an update check is in flight. It blocks Play, updates and texture
    /// installs, and it turns the Play label to STARTING….
    /// </summary>
    bool launching;
    /// <summary>
    /// Non-null only while a cancellable job runs, so it doubles as the busy flag. Both cancel
    /// buttons and window closing cancel it, and each job disposes it and sets it to null when it
    /// finishes.
    /// </summary>
    CancellationTokenSource installation;
    /// <summary>
    /// Progress text for the running job. Refresh shows it ahead of every other message, and each
    /// job clears it in its finally block.
    /// </summary>
    string installationStatus;
    /// <summary>
    /// Last outcome message, which also holds success text. It stays on the status line whenever no
    /// job progress is shown.
    /// </summary>
    string failure;

    public Window Window { get { return window; } }

    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main()
    {
        bool created;
        // With initiallyOwned true, created comes back false when another process in this session
        // already made the mutex, so the second launcher shows a notice and exits with code 0.
        using (Mutex once = new Mutex(true,
            @"Local\MinorityReportPrecogLauncher", out created))
        {
            if (!created)
            {
                MessageBox.Show(
                    "The Precog Edition launcher is already open. Select it on the taskbar.",
                    "Precog Edition");
                return 0;
            }
            try
            {
                // Picks the GameData subfolder when one exists; otherwise it uses the launcher's
                // own folder.
                string gameRoot = GameDirectory(AppDomain.CurrentDomain.BaseDirectory);
                string package = Directory.GetParent(gameRoot).FullName;
                if (File.Exists(Path.Combine(package, "release-manifest.json")))
                {
                    // Not initially owned. WaitOne(0) below tries to take the mutex once without
                    // blocking.
                    using (Mutex gate = new Mutex(false,
                        @"Local\MinorityReportPrecogLaunchGate"))
                    {
                        bool held;
                        // An abandoned mutex still passes ownership to this thread, so it counts
                        // as held and must be released in finally.
                        try { held = gate.WaitOne(0); }
                        catch (AbandonedMutexException) { held = true; }
                        // Thrown here, the error reaches the outer catch, which shows it in a
                        // message box and returns exit code 1.
                        if (!held) throw new IOException("An update or installation is active.");
                        try
                        {
                            // While the game runs, the release step is skipped and the launcher
                            // still opens.
                            if (!GameRunning()) ReleaseUpdate.Finish(package);
                        }
                        finally { gate.ReleaseMutex(); }
                    }
                }
                // The pending marker in textures causes a recovery call at startup, but never
                // while the game runs.
                if (File.Exists(Path.Combine(gameRoot, "textures", "precog-install.pending")))
                {
                    if (GameRunning())
                        throw new IOException("Close the game before recovering an interrupted texture installation.");
                    HdPack.Recover(gameRoot);
                }
                // The WPF Application is created only after the checks above pass, so any failure
                // there is reported with a plain message box.
                Application application = new Application();
                Launcher launcher = new Launcher(gameRoot);
                application.Run(launcher.Window);
                return 0;
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Precog Edition launcher",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
            finally { once.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Example: a base folder X that contains GameData gives X\GameData, and a base folder without
    /// it gives X itself, as a full path.
    /// </summary>
    public static string GameDirectory(string directory)
    {
        string embedded = Path.Combine(Path.GetFullPath(directory), "GameData");
        return Directory.Exists(embedded) ? embedded : Path.GetFullPath(directory);
    }

    /// <summary>
    /// Runs on a worker thread from Play. It uses the same gate name as Main, so only one of these
    /// guarded sequences can run at a time in the session. Its checks go in order: game running,
    /// build files, installation ready; then it recovers textures and finishes a release before
    /// starting. Any throw reaches Play's catch.
    /// </summary>
    public static Process StartGame(string directory)
    {
        using (Mutex launchGate = new Mutex(false,
            @"Local\MinorityReportPrecogLaunchGate"))
        {
            bool owned;
            try { owned = launchGate.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            // The check does not block, so a gate that is already held fails at once.
            if (!owned) throw new IOException("The game is already starting.");
            try
            {
                if (GameRunning()) throw new IOException(
                    "The game is already running. Select it on the taskbar.");
                string missing = MissingBuild(directory);
                if (missing != null) throw new IOException(missing);
                if (!GameInstallation.Ready(directory))
                    throw new IOException("Open the launcher and select Install Game first.");
                HdPack.Recover(directory);
                string package = Directory.GetParent(directory).FullName;
                if (File.Exists(Path.Combine(package, "release-manifest.json")))
                    ReleaseUpdate.Finish(package);
                // Play treats a null return as a failed start.
                return Process.Start(GameStart(directory));
            }
            finally { launchGate.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Looks up a named element in the loaded XAML. The cast throws when the element has another
    /// type.
    /// </summary>
    T Get<T>(string name) where T : FrameworkElement { return (T)window.FindName(name); }

    /// <summary>
    /// The working directory is set to the game folder so that the game's relative paths resolve
    /// there.
    /// </summary>
    public static ProcessStartInfo GameStart(string directory)
    {
        return new ProcessStartInfo(
            Path.Combine(Path.GetFullPath(directory), "MinorityReport.exe"))
        {
            WorkingDirectory = Path.GetFullPath(directory),
            UseShellExecute = true
        };
    }

    /// <summary>
    /// Returns a message for the first missing file, checking the exe before the dll, or null when
    /// both exist. Callers treat null as the build being present.
    /// </summary>
    public static string MissingBuild(string directory)
    {
        foreach (string required in new[] { "MinorityReport.exe", "MinorityReport.dll" })
        {
            if (!File.Exists(Path.Combine(directory, required)))
                return "Missing " + required + ". Keep this launcher beside the installed game.";
        }
        return null;
    }

    /// <summary>
    /// Matches on the process name without extension. It disposes every returned handle and reports
    /// whether at least one was found.
    /// </summary>
    public static bool GameRunning()
    {
        Process[] running = Process.GetProcessesByName("MinorityReport");
        bool found = running.Length > 0;
        foreach (Process instance in running) instance.Dispose();
        return found;
    }

    /// <summary>
    /// Must run on the STA thread after the Application exists. It loads the window, cover and icon
    /// from embedded resources, wires all handlers and starts the polling timer.
    /// </summary>
    public Launcher(string directory)
    {
        root = Path.GetFullPath(directory);
        Assembly executable = Assembly.GetExecutingAssembly();
        using (Stream markup = executable.GetManifestResourceStream("Precog.Window.xaml"))
            window = (Window)XamlReader.Load(markup);

        using (Stream image = executable.GetManifestResourceStream("Precog.Cover.png"))
        {
            BitmapImage source = new BitmapImage();
            source.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the stream can be disposed when
            // the using block ends. Freeze makes the bitmap immutable.
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.StreamSource = image;
            source.EndInit();
            source.Freeze();
            Get<Image>("Cover").Source = source;
        }
        using (Stream icon = executable.GetManifestResourceStream("Precog.Icon.ico"))
        {
            IconBitmapDecoder decoder = new IconBitmapDecoder(icon,
                BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            // Takes the last frame the icon decoder produced.
            BitmapFrame source = decoder.Frames[decoder.Frames.Count - 1];
            source.Freeze();
            window.Icon = source;
        }

        Get<Button>("Play").Click += (s, e) => Play();
        // Both cancel buttons signal the same source. The running job stops when it observes the
        // token.
        Get<Button>("CancelSetup").Click += (s, e) =>
        {
            if (installation != null) installation.Cancel();
        };
        Get<Button>("Options").Click += (s, e) => ShowHelp(true);
        Get<Button>("Updates").Click += (s, e) => CheckUpdates();
        Get<Button>("InstallTextures").Click += (s, e) => InstallTextures();
        Get<Button>("CancelInstall").Click += (s, e) =>
        {
            if (installation != null) installation.Cancel();
        };
        Get<Button>("Back").Click += (s, e) => ShowHelp(false);
        Get<Button>("Saves").Click += (s, e) => OpenFolder(@"hdd");
        Get<Button>("Files").Click += (s, e) => OpenFolder(String.Empty);
        Get<Button>("Close").Click += (s, e) => window.Close();
        Get<Button>("Minimize").Click += (s, e) => window.WindowState = WindowState.Minimized;
        Get<Border>("DragBar").MouseLeftButtonDown += (s, e) =>
        {
            // DragMove is only valid while the left button is down.
            if (e.ButtonState == MouseButtonState.Pressed) window.DragMove();
        };
        Storyboard motion = (Storyboard)window.Resources["ScannerMotion"];
        window.Loaded += (s, e) =>
        {
            // Honors the system animation setting. Passing true makes the storyboard controllable,
            // which the Pause and Resume calls below rely on.
            if (SystemParameters.ClientAreaAnimation) motion.Begin(window, true);
        };
        window.StateChanged += (s, e) =>
        {
            // The IsLoaded check keeps a state change before Loaded from pausing a storyboard that
            // has not begun.
            if (window.IsLoaded && SystemParameters.ClientAreaAnimation)
            {
                if (window.WindowState == WindowState.Minimized) motion.Pause(window);
                else motion.Resume(window);
            }
        };
        window.PreviewKeyDown += (s, e) =>
        {
            // Escape acts only while the help view is shown, and then it returns to the home view.
            if (e.Key == Key.Escape && Get<StackPanel>("Help").Visibility == Visibility.Visible)
            {
                ShowHelp(false);
                e.Handled = true;
            }
        };
        window.Activated += (s, e) => Refresh();
        // Closing during a job cancels it and refuses the close. The window stays open until the
        // job's finally clears installation, and the user must close it again.
        window.Closing += (s, e) =>
        {
            if (installation != null)
            {
                installation.Cancel();
                e.Cancel = true;
                installationStatus = "Canceling installation safely…";
                Refresh();
            }
        };
        // One-second polling catches the game starting or exiting outside the launcher.
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (s, e) => Refresh();
        timer.Start();
        // Stops the timer and removes the storyboard so nothing keeps running against a closed
        // window.
        window.Closed += (s, e) =>
        {
            timer.Stop();
            motion.Remove(window);
        };
        Refresh();
    }
    /// <summary>
    /// Swaps the home and help panels together with their scroll viewers, then moves focus to the
    /// button that reverses the swap.
    /// </summary>
    void ShowHelp(bool show)
    {
        Get<StackPanel>("Home").Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        Get<ScrollViewer>("HomeScroll").Visibility = show
            ? Visibility.Collapsed : Visibility.Visible;
        Get<StackPanel>("Help").Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        Get<ScrollViewer>("HelpScroll").Visibility = show
            ? Visibility.Visible : Visibility.Collapsed;
        Get<Button>(show ? "Back" : "Options").Focus();
    }

    /// <summary>
    /// Derives all button states and the status text from scratch on each call. Status priority is
    /// installationStatus, then failure, then the running notice, then the missing-file message,
    /// then the ready or install text. For example, when failure is set and the game is running,
    /// failure is shown.
    /// </summary>
    void Refresh()
    {
        try
        {
            bool running = GameRunning();
            string missing = MissingBuild(root);
            Get<Button>("Play").IsEnabled = !running && !launching
                && installation == null && missing == null;
            Get<Button>("InstallTextures").IsEnabled = !running && !launching
                && installation == null;
            Get<Button>("Updates").IsEnabled = !running && !launching && installation == null
                && File.Exists(Path.Combine(Directory.GetParent(root).FullName, "release-manifest.json"));
            bool ready = GameInstallation.Ready(root);
            // Label priority example: running and not ready gives GAME RUNNING; not running, idle
            // and not ready gives INSTALL GAME.
            Get<Button>("Play").Content = running ? "GAME RUNNING"
                : launching ? "STARTING…"
                : installation != null ? "INSTALLING…"
                : ready ? "PLAY GAME" : "INSTALL GAME";
            Get<TextBlock>("Status").Text = installationStatus ?? failure ??
                (running ? "Game running. Close it before installing HD textures." :
                 missing ?? (ready
                    ? "Ready to play. Your saves and settings are preserved."
                    : "Install your game first. Put your Xbox ISO in assets, then select Install Game."));
        }
        catch (Exception error)
        {
            // Any error in the checks, such as an I/O failure, disables Play and shows its
            // message. The other buttons keep their earlier state.
            Get<Button>("Play").IsEnabled = false;
            Get<TextBlock>("Status").Text = "Unable to check the game: " + error.Message;
        }
    }

    /// <summary>
    /// Async void, so every step that can throw sits inside try. The guard stops re-entry while a
    /// start or job is running.
    /// </summary>
    async void Play()
    {
        if (launching || installation != null) return;
        if (!GameInstallation.Ready(root))
        {
            // When the game is not installed, the Play button runs installation instead, which
            // matches its INSTALL GAME label.
            await InstallGame();
            return;
        }
        else failure = null;
        try
        {
            if (GameRunning())
            {
                Refresh();
                return;
            }
            string missing = MissingBuild(root);
            if (missing != null) throw new IOException(missing);
            launching = true;
            Refresh();
            installationStatus = "Starting game installation or gameplay…";
            Refresh();
            // StartGame rechecks everything under the launch gate, off the UI thread.
            Process process = await Task.Run(() => StartGame(root));
            using (process)
            {
                if (process == null) throw new IOException("Windows did not start the game.");
                // Waits 1.8 seconds, then fails only if the started process has exited and no
                // process with the game's name is running.
                await Task.Delay(1800);
                if (process.HasExited && !GameRunning()) throw new IOException(
                    "The game closed during startup (exit " + process.ExitCode +
                    "). Check the logs folder inside Game Folder.");
            }
            // Minimizes the launcher once the game has started.
            window.WindowState = WindowState.Minimized;
        }
        catch (Exception error) { failure = "Could not launch: " + error.Message; }
        finally { launching = false; installationStatus = null; Refresh(); }
    }

    /// <summary>
    /// Returns a Task so that Play can await it.
    /// </summary>
    async Task InstallGame()
    {
        string selectedIso = null;
        try
        {
            // Prompts for an ISO only when NeedsSource is true. Otherwise selectedIso stays null
            // and is passed on as null.
            if (GameInstallation.NeedsSource(root))
            {
                OpenFileDialog picker = new OpenFileDialog
                {
                    Title = "Select your Minority Report Xbox ISO",
                    Filter = "Xbox ISO (*.iso)|*.iso",
                    CheckFileExists = true,
                    Multiselect = false
                };
                // Canceling the dialog returns without changing any message.
                if (picker.ShowDialog(window) != true) return; selectedIso = picker.FileName;
            }
        }
        catch (Exception error)
        { failure = "Could not select game: " + error.Message; Refresh(); return; }
        // Setting installation before the Refresh below disables Play, updates and textures for
        // the whole install.
        installation = new CancellationTokenSource();
        failure = null;
        Get<ProgressBar>("SetupProgress").Visibility = Visibility.Visible;
        Get<Button>("CancelSetup").Visibility = Visibility.Visible;
        installationStatus = "Starting installation…"; Refresh();
        try
        {
            // Progress created on the UI thread posts each report back to that thread, so the
            // handler can safely touch controls while Install runs on a worker.
            IProgress<string> progress = new Progress<string>(message => { installationStatus = message; Refresh(); });
            CancellationToken token = installation.Token;
            await Task.Run(() => GameInstallation.Install(root, message => progress.Report(message), token, selectedIso));
            // The success text is stored in failure because that field is the status line that
            // persists.
            failure = "Installation complete. Select Play Game.";
        }
        catch (OperationCanceledException) { failure = "Installation canceled. Select Install Game to retry."; }
        catch (Exception error) { failure = "Installation failed: " + error.Message; }
        finally
        {
            installation.Dispose(); installation = null; installationStatus = null;
            Get<ProgressBar>("SetupProgress").Visibility = Visibility.Collapsed;
            Get<Button>("CancelSetup").Visibility = Visibility.Collapsed;
            Refresh();
        }
    }

    /// <summary>
    /// Uses launching as the busy flag while checking, and installation while downloading, so
    /// closing the window cancels the download.
    /// </summary>
    async void CheckUpdates()
    {
        if (installation != null || launching) return;
        launching = true; failure = null; installationStatus = "Checking verified releases…"; Refresh();
        try
        {
            string package = Directory.GetParent(root).FullName;
            UpdateOffer offer = await Task.Run(() => ReleaseUpdate.Check(package));
            // A return inside try still runs finally, which clears the flags and refreshes.
            if (offer == null) { failure = "No compatible verified update is published."; return; }
            MessageBoxResult choice = MessageBox.Show(window,
                "Install verified release " + offer.version + "? Only changed program files will download. Your assets, saves, settings and HD textures stay in place.",
                "Precog Edition update", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (choice != MessageBoxResult.Yes) return;
            installation = new CancellationTokenSource();
            IProgress<string> progress = new Progress<string>(message => { installationStatus = message; Refresh(); });
            await Task.Run(() => ReleaseUpdate.DownloadAndStage(package, offer, message => progress.Report(message), installation.Token));
            if (GameRunning()) throw new IOException("Close the game before applying the staged update.");
            // Copies the update executable to a uniquely named file under cache, starts that copy
            // with the quoted package path and this process's id, and then closes the launcher.
            string worker = Path.Combine(root, "cache", "update-worker-" + Guid.NewGuid().ToString("N") + ".exe");
            Directory.CreateDirectory(Path.GetDirectoryName(worker));
            File.Copy(Path.Combine(root, "Precog Update.exe"), worker);
            ProcessStartInfo apply = new ProcessStartInfo(worker, ReleaseUpdate.Quote(package) + " " + Process.GetCurrentProcess().Id);
            apply.WorkingDirectory = package; apply.UseShellExecute = true;
            Process.Start(apply);
            // Clearing installation before Close keeps the Closing handler from canceling the
            // close.
            installation.Dispose(); installation = null; launching = false; window.Close();
        }
        catch (OperationCanceledException) { failure = "Update canceled. Installed files are unchanged."; }
        catch (Exception error) { failure = "Update unavailable: " + error.Message; }
        finally { if (installation != null) { installation.Dispose(); installation = null; } launching = false; installationStatus = null; Refresh(); }
    }

    async void InstallTextures()
    {
        if (installation != null || launching) return;
        try
        {
            if (GameRunning()) throw new IOException(
                "Close the game before installing HD textures.");
            OpenFileDialog picker = new OpenFileDialog
            {
                Title = "Install Precog Edition HD textures",
                Filter = "Precog HD texture ZIP (*.zip)|*.zip",
                CheckFileExists = true,
                Multiselect = false
            };
            if (picker.ShowDialog(window) != true)
                return;

            installation = new CancellationTokenSource();
            failure = null;
            installationStatus = "Preparing HD texture installation…";
            Get<ProgressBar>("InstallProgress").Visibility = Visibility.Visible;
            Get<Button>("CancelInstall").Visibility = Visibility.Visible;
            Refresh();
            IProgress<string> progress = new Progress<string>(message =>
            {
                // Reports arrive posted and can land after finally has cleared installation. This
                // guard drops those late reports so they cannot overwrite the final message.
                if (installation != null)
                {
                    installationStatus = message;
                    Refresh();
                }
            });
            CancellationToken token = installation.Token;
            // The last delegate lets HdPack abort with an error if the game starts mid-install.
            // The call returns the saved earlier pack's path, or null when there was none.
            string previous = await Task.Run(() => HdPack.Install(
                root, picker.FileName, message => progress.Report(message), token, delegate
                {
                    if (GameRunning()) throw new IOException(
                        "The game started during installation. Close it and try again.");
                }));
            // Example: a previous path ending in old-pack adds " Previous pack saved in
            // textures/old-pack." to the message.
            failure = "HD textures installed. Restart the game to use them." +
                (previous == null ? "" :
                " Previous pack saved in textures/" +
                Path.GetFileName(previous) + ".");
        }
        catch (OperationCanceledException)
        {
            failure = "Installation canceled. Your previous textures are unchanged.";
        }
        catch (Exception error)
        {
            failure = "Could not install HD textures: " + error.Message;
        }
        finally
        {
            if (installation != null)
            {
                installation.Dispose();
                installation = null;
            }
            installationStatus = null;
            Get<ProgressBar>("InstallProgress").Visibility = Visibility.Collapsed;
            Get<Button>("CancelInstall").Visibility = Visibility.Collapsed;
            Refresh();
        }
    }

    void OpenFolder(string relative)
    {
        try
        {
            // An empty relative path makes Path.Combine return root itself, which is how the Files
            // button opens the game folder.
            string folder = Path.Combine(root, relative);
            if (!Directory.Exists(folder)) throw new IOException(
                "This folder is not available yet. Run the game once to create it.");
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            failure = null;
        }
        catch (Exception error) { failure = error.Message; }
        // Runs after both success and failure so the status line shows the outcome.
        Refresh();
    }

}
}
