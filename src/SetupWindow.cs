/*
 * Runs a setup wizard that finds an existing copy in the uninstall registry and offers install,
 * update, open or reinstall. The wizard installs by extracting an embedded installer to the temp
 * folder and running it silently. The window is built from a XAML resource, and every action flows
 * through a shared set of fields: installed, targetDir, and the working and done flags. ShowStart,
 * SetWorking, ShowError and ShowDone each rewrite the same status text and buttons, and OnPrimary
 * and OnSecondary then branch on the button labels those methods set. A command-line screenshot
 * mode renders one chosen state to a PNG and exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SkidHubSetup
{
    // The welcome / installing / done wizard, with a progress bar that runs while the
    // bundled installer copies the files.
    sealed class SetupWindow
    {
        /// <summary>
        /// The window loaded from the Setup.xaml resource; all controls below are found in it by
        /// name, and the implicit conversion hands it to Program as the main window.
        /// </summary>
        readonly Window w;
        readonly string[] args;
        /// <summary>
        /// Null when no matching uninstall entry was found; ShowStart chooses its text from it, and
        /// Install passes a target folder only when it is null.
        /// </summary>
        Installed installed;
        /// <summary>
        /// Folder shown in the path row and used by Launch; it starts as the installed location or
        /// %LocalAppData%\Programs\&lt;product name&gt;.
        /// </summary>
        string targetDir;
        /// <summary>
        /// working blocks closing and disables the buttons; done makes the primary button launch
        /// the app instead of installing.
        /// </summary>
        bool working, done;

        TextBlock status, detail, version, pathText;
        Button primary, secondary, close, change;
        Border bar, barFill, pathRow;
        Grid root;

        /// <summary>
        /// Last progress fraction sent to the bar, 0 to 1; Install resets it to 0, and SetProgress
        /// only lets it grow.
        /// </summary>
        double shown;

        public SetupWindow(string[] args)
        {
            this.args = args;
            // The XAML must define the named elements looked up below; each cast assumes that
            // element type.
            using (var s = Assembly.GetExecutingAssembly()
                                   .GetManifestResourceStream("Setup.xaml"))
            {
                w = (Window)XamlReader.Load(s);
            }
            w.Title = Build.ProductName + " Setup";
            root = (Grid)w.FindName("Root");
            status = (TextBlock)w.FindName("Status");
            detail = (TextBlock)w.FindName("Detail");
            version = (TextBlock)w.FindName("Version");
            pathText = (TextBlock)w.FindName("PathText");
            pathRow = (Border)w.FindName("PathRow");
            primary = (Button)w.FindName("Primary");
            secondary = (Button)w.FindName("Secondary");
            close = (Button)w.FindName("Close");
            change = (Button)w.FindName("Change");
            bar = (Border)w.FindName("Bar");
            barFill = (Border)w.FindName("BarFill");
            ((Image)w.FindName("Logo")).Source = LoadLogo();

            // The icon is optional: the window keeps its default icon when the resource stream is
            // null.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("icon.ico"))
            {
                if (s != null) w.Icon = BitmapFrame.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }

            version.Text = "Version " + Build.Version;

            // The window is dragged by clicking anywhere on its content, which suits a window
            // without a system title bar.
            w.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed) w.DragMove();
            };
            // Neither the close button nor the Closing handler below lets the window close while
            // an install runs.
            close.Click += (s, e) => { if (!working) w.Close(); };
            secondary.Click += (s, e) => OnSecondary();
            primary.Click += (s, e) => OnPrimary();
            change.Click += (s, e) => ChooseFolder();
            w.Closing += (s, e) => { if (working) e.Cancel = true; };

            installed = FindInstalled();
            // An existing install keeps its folder; otherwise the default per-user folder is used,
            // which needs no admin rights.
            targetDir = installed != null && !string.IsNullOrEmpty(installed.Location)
                ? installed.Location
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               "Programs", Build.ProductName);
            ShowStart();

            // `--screenshot out.png` renders the current state off-screen and exits (used to
            // check the look). `--state update|progress|done` picks a state to capture.
            int shot = Array.IndexOf(args, "--screenshot");
            // The flag only counts when a file name follows it; a trailing --screenshot with
            // nothing after it is ignored.
            if (shot >= 0 && shot + 1 < args.Length)
            {
                string file = args[shot + 1];
                int st = Array.IndexOf(args, "--state");
                string state = st >= 0 && st + 1 < args.Length ? args[st + 1] : "";
                // The state is applied only after the first render, so the controls have real
                // sizes when SetProgress and SaveShot measure them.
                w.ContentRendered += (s, e) =>
                {
                    if (state == "update")
                    {
                        // Sets installed to version 0.0.9 at the current folder; compared with
                        // 0.1.12, this shows the update text.
                        installed = new Installed { Version = "0.0.9", Location = targetDir };
                        ShowStart();
                    }
                    if (state == "progress") { SetWorking("Installing …", "Copying files"); SetProgress(0.62); }
                    if (state == "done") { ShowDone(); }
                    // The 900 ms wait lets the 380 ms bar animation finish before the image is
                    // captured.
                    var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
                    t.Tick += (ss, ee) => { t.Stop(); SaveShot(file); w.Close(); };
                    t.Start();
                };
            }
        }

        public void Show() => w.Show();
        /// <summary>
        /// Lets Program assign this object directly to Application.MainWindow.
        /// </summary>
        public static implicit operator Window(SetupWindow s) => s.w;

        // ─── states ────────────────────────────────────────────────────────

        void ShowStart()
        {
            // Resetting the secondary label matters because the equal-version branch changes it to
            // Reinstall, which OnSecondary checks.
            done = false;
            bar.Visibility = Visibility.Collapsed;
            secondary.Content = "Cancel";

            if (installed == null)
            {
                status.Text = "Ready to install";
                detail.Text = "Skid-Hub Agent is installed for your user account. No administrator rights needed.";
                primary.Content = "Install";
                pathRow.Visibility = Visibility.Visible;
                pathText.Text = targetDir;
            }
            else
            {
                pathRow.Visibility = Visibility.Collapsed;
                // Example: "0.1.12" against "0.0.9" gives a positive result at the second part, so
                // the update branch runs.
                int cmp = Compare(Build.Version, installed.Version);
                if (cmp > 0)
                {
                    status.Text = "Update available";
                    detail.Text = "Version " + installed.Version + " is installed. This setup brings " +
                                  "version " + Build.Version + ". Chats, settings and keys are kept.";
                    primary.Content = "Update now";
                }
                else if (cmp == 0)
                {
                    status.Text = "Already installed";
                    detail.Text = "Version " + installed.Version + " is installed on this PC. " +
                                  "You can open it or reinstall it if something is wrong.";
                    primary.Content = "Open";
                    // This label routes the secondary button to Install instead of closing the
                    // window.
                    secondary.Content = "Reinstall";
                }
                else
                {
                    status.Text = "Newer version installed";
                    detail.Text = "Version " + installed.Version + " is already installed on this PC; " +
                                  "this setup contains " + Build.Version + ".";
                    primary.Content = "Open";
                }
            }
        }

        void ShowDone()
        {
            done = true;
            working = false;
            bar.Visibility = Visibility.Collapsed;
            pathRow.Visibility = Visibility.Collapsed;
            // Install calls this before replacing installed, so a non-null value here still means
            // an earlier copy existed.
            status.Text = installed != null ? "Updated" : "Installed";
            detail.Text = Build.ProductName + " " + Build.Version + " is ready.";
            primary.Content = "Start " + Build.ProductName;
            primary.IsEnabled = true;
            secondary.Content = "Close";
            secondary.IsEnabled = true;
            close.IsEnabled = true;
        }

        void ShowError(string msg)
        {
            working = false;
            bar.Visibility = Visibility.Collapsed;
            status.Text = "That didn't work";
            detail.Text = msg;
            primary.Content = "Try again";
            primary.IsEnabled = true;
            secondary.Content = "Close";
            secondary.IsEnabled = true;
            close.IsEnabled = true;
        }

        void SetWorking(string title, string sub)
        {
            working = true;
            status.Text = title;
            detail.Text = sub;
            pathRow.Visibility = Visibility.Collapsed;
            bar.Visibility = Visibility.Visible;
            primary.IsEnabled = false;
            secondary.IsEnabled = false;
            close.IsEnabled = false;
        }

        void SetProgress(double p)
        {
            p = Math.Max(shown, Math.Min(1.0, p));   // never runs backwards; never past 100 %
            shown = p;
            double w = bar.ActualWidth;
            // Before the first layout the bar has no width yet, so 360 is assumed.
            if (w <= 0) w = 360;
            // Example: a 400 px bar at p = 0.51 animates the fill to 204 px over 380 ms.
            var anim = new DoubleAnimation(w * p, TimeSpan.FromMilliseconds(380))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            barFill.BeginAnimation(FrameworkElement.WidthProperty, anim);
        }

        // ─── actions ───────────────────────────────────────────────────────

        void OnPrimary()
        {
            string label = Convert.ToString(primary.Content);
            // done is checked first, so after an install the primary button always launches,
            // whatever its label.
            if (done || label == "Open" || label == "Start " + Build.ProductName)
                Launch();
            else
                Install();
        }

        void OnSecondary()
        {
            string label = Convert.ToString(secondary.Content);
            // Any other label, such as Cancel or Close, closes the window.
            if (label == "Reinstall") { Install(); return; }
            w.Close();
        }

        void ChooseFolder()
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Where should " + Build.ProductName + " be installed?";
                // The dialog opens at the parent of the current target if that folder exists.
                dlg.SelectedPath = Directory.Exists(Path.GetDirectoryName(targetDir))
                    ? Path.GetDirectoryName(targetDir)
                    : "";
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The product name is appended to the chosen folder: picking D:\Apps gives
                    // D:\Apps\Skid-Hub Agent.
                    targetDir = Path.Combine(dlg.SelectedPath, Build.ProductName);
                    pathText.Text = targetDir;
                }
            }
        }

        async void Install()
        {
            try
            {
                // ~405 878 KB over the whole copy, so the bar is real progress, but it never
                // reports 100 % until the installer process has actually exited.
                shown = 0;
                // A running animation would override a local value, so it is removed before the
                // width is set back to 0.
                barFill.BeginAnimation(FrameworkElement.WidthProperty, null);
                barFill.Width = 0;
                SetWorking(installed != null ? "Updating …" : "Installing …", "Preparing");

                // A running copy of the app is closed off the UI thread, because CloseApp blocks
                // for seconds.
                if (Process.GetProcessesByName(Build.ExeName).Length > 0)
                {
                    detail.Text = "Closing " + Build.ProductName + " …";
                    await Task.Run(() => CloseApp());
                }

                detail.Text = "Unpacking files";
                // A new GUID in the file name keeps each run's extracted installer separate in the
                // temp folder.
                string inner = Path.Combine(Path.GetTempPath(), "skidhub-setup-" + Guid.NewGuid().ToString("N") + ".exe");
                await Task.Run(() => ExtractPayload(inner));
                SetProgress(0.06);
                detail.Text = "Copying files";

                // For an update, no folder is passed, and progress is measured in the existing
                // location instead.
                string arguments = "/S" + (installed == null ? " /D=" + targetDir : "");
                var psi = new ProcessStartInfo(inner, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                var p = Process.Start(psi);
                string watchDir = (installed != null && installed.Location != null)
                    ? installed.Location : targetDir;

                // The folder is measured every 300 ms on a worker thread, so the window stays
                // responsive while the installer runs.
                while (!p.HasExited)
                {
                    await Task.Delay(300);
                    long now = await Task.Run(() => DirSize(watchDir));
                    // Copying maps to 6 %…96 % of the bar: at half of InstalledBytes, 0.06 + 0.90
                    // × 0.5 = 0.51, and an oversize folder stops at 0.96.
                    SetProgress(0.06 + 0.90 * Math.Min(1.0, now / (double)Build.InstalledBytes));
                }

                int code = p.ExitCode;
                p.Dispose();
                // Failure to delete the temporary installer is ignored; the exit code decides the
                // outcome.
                try { File.Delete(inner); } catch { }

                // A non-zero exit code shows the error state, whose Try again button leads
                // OnPrimary back into Install.
                if (code != 0)
                {
                    ShowError("The installer reported error " + code + ". Please run the setup again.");
                    return;
                }

                // The 350 ms pause lets the bar be seen at full width before the done state
                // replaces it.
                SetProgress(1.0);
                await Task.Delay(350);
                // The registry is read again, so Launch starts the exe from where the installer
                // really put it. ShowDone still sees the entry found before, to tell an install
                // from an update.
                var found = FindInstalled();
                if (found != null && !string.IsNullOrEmpty(found.Location))
                    targetDir = found.Location;
                ShowDone();
                installed = found;
            }
            catch (Exception ex)
            {
                // Exceptions, such as a missing payload or a failed process start, end in the
                // error state with the exception message.
                ShowError(ex.Message);
            }
        }

        void Launch()
        {
            string exe = Path.Combine(targetDir, Build.ExeName + ".exe");
            // If the exe is not under targetDir, the folder from the registry entry is tried
            // instead.
            if (!File.Exists(exe) && installed != null && installed.Location != null)
                exe = Path.Combine(installed.Location, Build.ExeName + ".exe");
            try
            {
                // Shell execute starts the app as its own process, and the returned handle is
                // released at once.
                Process.Start(new ProcessStartInfo(exe)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exe),
                })?.Dispose();
            }
            catch { }
            // The window closes whether or not the start succeeded, because failures are ignored
            // above.
            w.Close();
        }

        // ─── files, registry ───────────────────────────────────────────────

        static void CloseApp()
        {
            // Ask it to close, wait, then stop whatever is left.
            foreach (var p in Process.GetProcessesByName(Build.ExeName))
            {
                try { p.CloseMainWindow(); } catch { }
            }
            // The loop polls up to 40 × 200 ms, about 8 seconds, and stops early once no process
            // remains.
            for (int i = 0; i < 40; i++)
            {
                if (Process.GetProcessesByName(Build.ExeName).Length == 0) break;
                System.Threading.Thread.Sleep(200);
            }
            foreach (var p in Process.GetProcessesByName(Build.ExeName))
            {
                // Each process still running is killed and waited on for up to 5 seconds; errors,
                // such as a process that already exited, are ignored.
                try { p.Kill(); p.WaitForExit(5000); } catch { }
            }
        }

        // The app installer is embedded; pull it to the temp folder so the bar can show
        // the real copy progress instead of sitting at 100 % while this window waits.
        static void ExtractPayload(string target)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.exe"))
            using (var f = File.Create(target))
            {
                if (s == null) throw new InvalidOperationException("The app installer is missing from the setup.");
                // The payload is copied in 1 MiB blocks; a missing resource throws into Install's
                // catch.
                s.CopyTo(f, 1 << 20);
            }
        }

        static long DirSize(string dir)
        {
            try
            {
                // A missing folder counts as 0 bytes, which keeps the bar at 6 % until the
                // installer creates it.
                if (!Directory.Exists(dir)) return 0;
                // A file that cannot be read counts as 0, and any enumeration error makes the
                // whole result 0 for this poll.
                return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories)
                                             .Sum(f => { try { return f.Length; } catch { return 0L; } });
            }
            catch { return 0; }
        }

        static Installed FindInstalled()
        {
            // Search order is per-user 64-bit, per-user 32-bit, machine 64-bit, then machine
            // 32-bit; the first match wins.
            var hives = new[] { Microsoft.Win32.Registry.CurrentUser,
                                Microsoft.Win32.Registry.LocalMachine };
            foreach (var hive in hives)
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64,
                                         Microsoft.Win32.RegistryView.Registry32 })
            {
                try
                {
                    using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        hive == Microsoft.Win32.Registry.CurrentUser
                            ? Microsoft.Win32.RegistryHive.CurrentUser
                            : Microsoft.Win32.RegistryHive.LocalMachine, view))
                    using (var key = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (key == null) continue;
                        foreach (string sub in key.GetSubKeyNames())
                        {
                            using (var k = key.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                // An entry counts only if its name matches exactly, it has an
                                // install location, and the exe exists there, so stale entries are
                                // skipped.
                                if (Convert.ToString(k.GetValue("DisplayName")) != Build.ProductName) continue;
                                string loc = Convert.ToString(k.GetValue("InstallLocation"));
                                if (string.IsNullOrEmpty(loc)) continue;
                                if (!File.Exists(Path.Combine(loc, Build.ExeName + ".exe"))) continue;
                                return new Installed
                                {
                                    Version = Convert.ToString(k.GetValue("DisplayVersion")),
                                    Location = loc,
                                };
                            }
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        static int Compare(string a, string b)
        {
            // A null version is treated as "0".
            var pa = (a ?? "0").Split('.');
            var pb = (b ?? "0").Split('.');
            // Only the first three dot-separated parts are compared; missing or non-numeric parts
            // count as 0, so "1.2" equals "1.2.0".
            for (int i = 0; i < 3; i++)
            {
                int x = 0, y = 0;
                if (i < pa.Length) int.TryParse(pa[i], out x);
                if (i < pb.Length) int.TryParse(pb[i], out y);
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        static BitmapImage LoadLogo()
        {
            var img = new BitmapImage();
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
            {
                img.BeginInit();
                // OnLoad decodes the image before the stream is disposed, and Freeze then makes it
                // read-only.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = s;
                img.EndInit();
            }
            img.Freeze();
            return img;
        }

        // Render the current state to a PNG, for checking the look without clicking anything.
        void SaveShot(string file)
        {
            var el = (FrameworkElement)w.Content;
            // The output is rendered at twice the screen scale: a 400 px-wide window at scale 1
            // gives an 800 px image at 192 dpi.
            double dpi = VisualTreeHelper.GetDpi(el).DpiScaleX;
            var bmp = new RenderTargetBitmap(
                (int)(w.ActualWidth * dpi * 2), (int)(w.ActualHeight * dpi * 2),
                192 * dpi, 192 * dpi, PixelFormats.Pbgra32);
            bmp.Render(el);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var f = File.Create(file)) enc.Save(f);
        }
    }
}
