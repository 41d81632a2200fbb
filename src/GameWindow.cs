/*
 * Hosts the game's index.html in a WebView2 control that fills a borderless window, serving the
 * executable's folder under a virtual HTTPS host and blocking navigation, frames, popups,
 * downloads, permissions and outside requests. The constructor sizes the window and starts a
 * watchdog timer. The Shown event runs StartGame, which builds the browser environment and
 * navigates. After that, string messages from the page drive OnMessage: in player mode they stop
 * the watchdog, close or toggle full screen, and in QA mode they write video chunks and log lines
 * and queue screenshots before closing. Errors from any stage go to Fail, which acts at most once
 * and not while closing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Alderwick;

internal sealed class GameWindow : Form
{
    /// <summary>
    /// Virtual host the game folder is mapped to. LocalOrigin compares against it, so it must match
    /// the host in StartUrl.
    /// </summary>
    private const string Host = "alderwick.local";
    private const string StartUrl = "https://alderwick.local/index.html";

    /// <summary>
    /// Executable's folder: it must contain index.html and is served as the virtual host's content.
    /// </summary>
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// QA output folder for native-log.txt, Gameplay.webm and native-N.png screenshots.
    /// </summary>
    private static readonly string Logs = Path.Combine(Root, "qa");

    /// <summary>
    /// True in the hidden test mode; fixed at construction and read by most methods to switch
    /// behaviour.
    /// </summary>
    private readonly bool qa;
    private readonly WebView2 view;
    /// <summary>
    /// Load watchdog: if it ticks before being stopped, Fail closes the game. Player mode restarts
    /// it on each allowed navigation and stops it on the page's ready message, while QA stops it
    /// only on done.
    /// </summary>
    private readonly System.Windows.Forms.Timer guard;
    /// <summary>
    /// Windowed bounds and state to return to when leaving full screen. They are seeded in the
    /// constructor because the player window starts full screen.
    /// </summary>
    private Rectangle previousBounds;
    private FormWindowState previousState;
    private bool full;
    private bool closing;
    private bool failed;
    /// <summary>
    /// Set while F11, or the Enter of Alt+Enter, is held down, so auto-repeated key downs do not
    /// toggle again. Cleared on key up or when the form loses activation.
    /// </summary>
    private bool f11Held;
    private bool altEnterHeld;
    /// <summary>
    /// Tail of the screenshot chain. Each new capture awaits it, so captures run one at a time in
    /// request order and done can wait for all of them. It starts as an already completed task.
    /// </summary>
    private Task captures = Task.FromResult(0);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int w, int h, uint flags);

    protected override bool ShowWithoutActivation => qa;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            // QA mode ORs two extended styles into the hidden window; player mode keeps the base
            // styles.
            if (qa) { cp.ExStyle |= 0x08000000 | 0x00000080; }
            return cp;
        }
    }

    public GameWindow(bool testing)
    {
        guard = new System.Windows.Forms.Timer();
        qa = testing;
        Text = "Alderwick";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Color.FromArgb(16, 19, 23);
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(640, 380);
        Screen screen = Screen.FromPoint(Cursor.Position);
        Rectangle work = screen.WorkingArea;
        // Fits a 1440x810 client area into the working area with 36 px and 74 px of margin, never
        // scaling above 1. For example, a 1366x728 working area gives min(1330/1440, 654/810) =
        // min(0.924, 0.807), so the client becomes about 1162x654.
        double scale = Math.Min(1, Math.Min((work.Width - 36) / 1440.0, (work.Height - 74) / 810.0));
        ClientSize = qa ? new Size(1920, 1080) : new Size((int)(1440 * scale), (int)(810 * scale));
        if (qa)
        {
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Puts the window 512 px beyond the top-left corner of the whole virtual desktop, off
            // every monitor, and zero opacity hides it as well.
            Location = new Point(SystemInformation.VirtualScreen.Left - Width - 512,
                SystemInformation.VirtualScreen.Top - Height - 512);
            Opacity = 0;
            FormBorderStyle = FormBorderStyle.None;
            Directory.CreateDirectory(Logs);
            // Empties the log at the start of each QA run, since Log only appends.
            File.WriteAllText(Path.Combine(Logs, "native-log.txt"), "");
        }
        else
        {
            StartPosition = FormStartPosition.Manual;
            previousState = FormWindowState.Normal;
            // Windowed bounds for later: the scaled size centred in the working area of the
            // monitor under the cursor.
            previousBounds = new Rectangle(work.X + (work.Width - Width) / 2, work.Y + (work.Height - Height) / 2, Width, Height);
            FormBorderStyle = FormBorderStyle.None;
            // Player mode opens borderless over the monitor's full bounds, taskbar area included.
            Bounds = screen.Bounds;
            full = true;
        }
        // Three minutes for a QA run, two minutes for a player load.
        guard.Interval = qa ? 180000 : 120000;
        guard.Tick += delegate
        {
            Fail(qa ? "The local QA run timed out." : "The game did not finish loading. Check the game files and restart Alderwick.");
        };
        guard.Start();
        view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor, TabStop = !qa };
        Controls.Add(view);
        // Shortcuts exist only in player mode. The handlers are attached to the web view because
        // it fills the form and holds the focus.
        if (!qa)
        {
            view.KeyDown += OnShortcut;
            view.KeyUp += ReleaseShortcut;
            // A key-up can be missed while the form is inactive, so the held flags are reset here
            // to keep the next press working.
            Deactivate += delegate { f11Held = altEnterHeld = false; };
        }
        Shown += StartGame;
        // Setting closing makes the async setup, Fail and captures stop once the form begins
        // closing.
        FormClosing += delegate { closing = true; guard.Stop(); };
        FormClosed += delegate { guard.Dispose(); };
    }

    /// <summary>
    /// Appends one timestamped line to native-log.txt. IO and permission errors are swallowed, so a
    /// logging failure never ends the run.
    /// </summary>
    internal static void Log(string line)
    {
        try
        {
            Directory.CreateDirectory(Logs);
            File.AppendAllText(Path.Combine(Logs, "native-log.txt"),
                DateTime.Now.ToString("HH:mm:ss.fff") + " " + line + Environment.NewLine);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Records a failure once: exit code 1, watchdog stopped, a QA log line, then a close posted
    /// through BeginInvoke so it runs on the UI thread after the current handler. Player mode shows
    /// the reason in an error box first. Without a window handle, only the flags and exit code
    /// change.
    /// </summary>
    private void Fail(string reason)
    {
        if (failed || closing) { return; }
        failed = true;
        guard.Stop();
        Environment.ExitCode = 1;
        if (qa) { Log("FAIL " + reason); }
        if (IsHandleCreated)
        {
            BeginInvoke(new Action(delegate
            {
                if (closing) { return; }
                if (!qa) { MessageBox.Show(this, reason, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                Close();
            }));
        }
    }

    /// <summary>
    /// True only for absolute https URLs on the virtual host using the default port and no user
    /// info; an explicit port or a user name both make it false.
    /// </summary>
    private static bool LocalOrigin(string address)
    {
        return Uri.TryCreate(address, UriKind.Absolute, out Uri uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host == Host
            && uri.IsDefaultPort && uri.UserInfo.Length == 0;
    }

    /// <summary>
    /// Narrows LocalOrigin to the game page. A query such as ?qa=1 still passes because
    /// AbsolutePath excludes it.
    /// </summary>
    private static bool IsGame(string address)
    {
        return LocalOrigin(address) && new Uri(address).AbsolutePath == "/index.html";
    }

    /// <summary>
    /// async void handler: exceptions are caught below and routed to Fail instead of escaping to
    /// the message loop.
    /// </summary>
    private async void StartGame(object sender, EventArgs e)
    {
        if (qa)
        {
            SetWindowPos(Handle, new IntPtr(1), 0, 0, 0, 0, 0x0013); // HWND_BOTTOM, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE
            Log("Initialising QA host.");
        }
        if (!File.Exists(Path.Combine(Root, "index.html")))
        {
            Fail("Keep Alderwick.exe in the extracted game folder alongside index.html, assets, src and vendor.");
            return;
        }
        // Browser profile under LocalApplicationData, with separate QA and Player subfolders so
        // the two modes never share browser data.
        string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Belvatia Hub", "Alderwick", qa ? "QA" : "Player");
        string arguments = "--force_high_performance_gpu --disable-background-networking";
        // QA adds flags that allow autoplay and keep timers and rendering running while the window
        // is hidden or occluded.
        if (qa) { arguments += " --autoplay-policy=no-user-gesture-required --disable-backgrounding-occluded-windows --disable-renderer-backgrounding --disable-background-timer-throttling --disable-features=CalculateNativeWinOcclusion"; }
        CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions(arguments);
        try
        {
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, profile, options);
            // The form may have closed during each await; in that case setup stops before it
            // touches the control.
            if (closing) { return; }
            await view.EnsureCoreWebView2Async(env);
            if (closing) { return; }
            view.AllowExternalDrop = false;
            CoreWebView2 core = view.CoreWebView2;
            CoreWebView2Settings settings = core.Settings;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDefaultScriptDialogsEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.AreHostObjectsAllowed = false;
            settings.IsBuiltInErrorPageEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsPinchZoomEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsSwipeNavigationEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsWebMessageEnabled = true;
            // Serves Root as the virtual host; Deny blocks other origins from reading these files.
            core.SetVirtualHostNameToFolderMapping(Host, Root, CoreWebView2HostResourceAccessKind.Deny);
            core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs a)
            {
                // Any top-level navigation except the game page is cancelled. In player mode each
                // allowed one, such as a reload, restarts the watchdog.
                if (!IsGame(a.Uri)) { a.Cancel = true; return; }
                if (!qa) { guard.Start(); }
            };
            // Every frame navigation is cancelled, so the page cannot load content into frames.
            core.FrameNavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs a) { a.Cancel = true; };
            core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs a) { a.Handled = true; };
            core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs a) { a.Cancel = true; };
            core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs a) { a.State = CoreWebView2PermissionState.Deny; };
            // The '*' filter sends every request of every kind through the handler below.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            core.WebResourceRequested += delegate(object s, CoreWebView2WebResourceRequestedEventArgs a)
            {
                string uri = a.Request.Uri;
                // && binds tighter than ||, so the relay socket is allowed only outside QA, while
                // local-origin, local blob and data URLs pass in both modes. Any other request
                // gets an empty 403 response instead of reaching the network.
                if (!qa && uri == "wss://game-relay.example/alderwick/ws" || LocalOrigin(uri) || uri.StartsWith("blob:https://alderwick.local/", StringComparison.Ordinal)
                    || uri.StartsWith("data:", StringComparison.Ordinal)) { return; }
                if (qa) { Log("External resource omitted."); }
                a.Response = env.CreateWebResourceResponse(null, 403, "Offline", "Content-Length: 0");
            };
            core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs a)
            {
                // A failed top-level load ends the run, but not one that was cancelled, such as a
                // blocked link. On success, player mode focuses the view so shortcuts and game keys
                // reach it.
                if (!a.IsSuccess) { if (a.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) { Fail("Unable to open the game. " + a.WebErrorStatus); } return; }
                if (qa) { Log("Navigation completed. " + core.Source); }
                else { view.Focus(); }
            };
            core.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs a)
            {
                if (qa) { Log("WebView process event " + a.ProcessFailedKind); }
                // Only an exit of the browser or render process is fatal. Other kinds are logged
                // in QA and otherwise ignored.
                if (a.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited
                    || a.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
                { Fail("The rendering process exited. Restart Alderwick to continue."); }
            };
            core.WebMessageReceived += OnMessage;
            if (closing) { return; }
            if (qa) { Log("WebView2 " + env.BrowserVersionString); }
            core.Navigate(StartUrl + (qa ? "?qa=1" : ""));
        }
        catch (WebView2RuntimeNotFoundException)
        {
            Fail("Microsoft Edge WebView2 Runtime (x64) is required. Install the Evergreen runtime from Microsoft and reopen Alderwick.");
        }
        catch (Exception ex)
        {
            // QA records the full exception with its stack trace; players see only the message.
            if (!closing) { Fail(qa ? ex.ToString() : ex.Message); }
        }
    }

    /// <summary>
    /// F11, or Enter with Alt down (or while an Alt+Enter is already held), toggles full screen
    /// once per press. wasHeld records whether the key was already down, so repeats are swallowed
    /// without toggling. The toggle is posted so the form changes after the key event has finished.
    /// </summary>
    private void OnShortcut(object sender, KeyEventArgs e)
    {
        bool wasHeld;
        if (e.KeyCode == Keys.F11) { wasHeld = f11Held; f11Held = true; }
        else if (e.KeyCode == Keys.Return && (e.Alt || altEnterHeld)) { wasHeld = altEnterHeld; altEnterHeld = true; }
        else { return; }
        e.Handled = true;
        if (!wasHeld && !closing) { BeginInvoke(new Action(delegate { SetFullScreen(!full); })); }
    }

    /// <summary>
    /// Clears the held flag on key up. An Enter release counts even if Alt was let go first.
    /// </summary>
    private void ReleaseShortcut(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F11 && f11Held) { f11Held = false; e.Handled = true; }
        else if (e.KeyCode == Keys.Return && altEnterHeld) { altEnterHeld = false; e.Handled = true; }
    }

    /// <summary>
    /// Does nothing in QA, while closing, or when already in the requested state. Entering saves
    /// the state and the normal bounds (RestoreBounds when maximised or minimised) and then covers
    /// the monitor. Leaving restores the border, then the bounds, then the state.
    /// </summary>
    private void SetFullScreen(bool value)
    {
        if (qa || closing || value == full) { return; }
        full = value;
        SuspendLayout();
        try
        {
            if (full)
            {
                Rectangle area = Screen.FromControl(this).Bounds;
                previousState = WindowState;
                previousBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = area;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = previousBounds;
                WindowState = previousState;
            }
        }
        finally { ResumeLayout(true); }
        view.Focus();
    }

    /// <summary>
    /// Acts only on non-empty string messages from the game page. A non-string message makes
    /// TryGetWebMessageAsString throw ArgumentException and is dropped. fatal: works in both modes;
    /// after it, player mode handles ready, exit and fullscreen-toggle, and QA handles done, webm:,
    /// log: and capture-.
    /// </summary>
    private async void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (closing || failed || !IsGame(args.Source)) { return; }
        string message;
        try { message = args.TryGetWebMessageAsString(); }
        catch (ArgumentException) { return; }
        if (string.IsNullOrEmpty(message)) { return; }
        if (message.StartsWith("fatal:", StringComparison.Ordinal))
        {
            string detail = message.Substring(6);
            if (!qa)
            {
                // The player dialog shows only the first line, trimmed and cut to 320 characters
                // plus "...", under a fixed help sentence. QA logs the full text.
                detail = detail.Split('\n')[0].Trim();
                if (detail.Length > 320) { detail = detail.Substring(0, 320) + "..."; }
                detail = "Alderwick stopped. Check that the game folder is complete and WebGL 2 is available, then restart Alderwick.\n\n" + detail;
            }
            Fail(detail);
            return;
        }
        if (!qa)
        {
            if (message == "ready") { guard.Stop(); }
            else if (message == "exit") { BeginInvoke(new Action(Close)); }
            else if (message == "fullscreen-toggle") { SetFullScreen(!full); }
            return;
        }
        try
        {
            if (message == "done")
            {
                // done waits for every queued capture, then closes with exit code 0.
                await captures;
                if (closing || failed) { return; }
                guard.Stop();
                Log("Done.");
                Environment.ExitCode = 0;
                BeginInvoke(new Action(Close));
            }
            else if (message.StartsWith("webm:", StringComparison.Ordinal) && message.Length < 1500000)
            {
                // Video arrives as webm:start, which empties the file, followed by base64 chunks
                // that are appended in order. Messages of 1,500,000 characters or more are
                // ignored, and writing stops once the file reaches 128 MiB (134,217,728 bytes).
                string path = Path.Combine(Logs, "Gameplay.webm");
                if (message == "webm:start") { File.WriteAllBytes(path, new byte[0]); }
                else
                {
                    // Invalid base64 throws FormatException, which the catch below turns into a
                    // failure.
                    byte[] chunk = Convert.FromBase64String(message.Substring(5));
                    using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                    { if (stream.Position < 128L * 1024 * 1024) { stream.Write(chunk, 0, chunk.Length); } }
                }
            }
            else if (message.StartsWith("log:", StringComparison.Ordinal)) { Log(message.Substring(4)); }
            else if (message.StartsWith("capture-", StringComparison.Ordinal) && int.TryParse(message.Substring(8), out int id) && id >= 0 && id <= 9999)
            {
                // capture-N with N from 0 to 9999 (for example capture-42) is chained after the
                // previous capture. Non-numeric, negative or larger ids are ignored.
                captures = CaptureFrame(captures, id);
                await captures;
            }
        }
        catch (Exception ex) { Fail(ex.ToString()); }
    }

    /// <summary>
    /// Waits for the earlier capture, then saves a PNG of the view and replies captured-N to the
    /// page. If an earlier capture faults, the await rethrows, so every later capture faults too
    /// and OnMessage calls Fail.
    /// </summary>
    private async Task CaptureFrame(Task previous, int id)
    {
        await previous;
        if (closing) { return; }
        CoreWebView2 core = view.CoreWebView2;
        string path = Path.Combine(Logs, "native-" + id + ".png");
        // FileMode.Create overwrites an earlier screenshot with the same id.
        using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        }
        if (closing) { return; }
        Log("Saved " + Path.GetFileName(path));
        core.PostWebMessageAsString("captured-" + id);
    }
}
