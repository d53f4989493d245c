/*
 * SecureSessionHelper: native messaging host for the browser extension.
 *
 * Opens each portal window in its own browser profile taken from a fixed pool, records the
 * window so it can be closed later (one at a time or per portal), and reports which window
 * is in front.
 *
 * Protocol (length-prefixed JSON over stdin/stdout):
 *   -> { "action": "ping" }                    <- { "ok": true, "version": "0.9.0" }
 *   -> { "action": "open", "url", "portal" }   <- { "ok": true, "session", "mode": "persistent" }
 *   <- { "event": "focused", "session": "abc" }   (unsolicited, after "watch")
 *   -> { "action": "closeSessions", "portal"?: "https://portal.example/" }
 *                                            <- { "ok": true, "closed": n, "forced": n }
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Runs in two roles chosen by argv: the native messaging host, or the "--isolated" child that the
/// host starts once per opened window.
/// </summary>
internal static class SecureSessionHelper
{
    private const string Version = "0.9.0";
    private static readonly string Base = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SecureSessionLauncher");
    private static readonly string SessionsFile = Path.Combine(Base, "isolated-sessions.json");
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private static readonly object OutLock = new object();
    private static Stream stdout;
    private static Thread watcher;

    // Everything the browser keeps for its own sign-in inside a profile folder. These are
    // removed when a pool profile is reserved, opened or closed, so the next window starts
    // signed out.
    private static readonly string[] SignInData = new string[] {
        "Cookies", "Cookies-journal", @"Network\Cookies", @"Network\Cookies-journal",
        "Local Storage", "Session Storage", "IndexedDB", "Service Worker",
        "Cache", "Code Cache",
        // Account and autofill data.
        "Web Data", "Web Data-journal",
        // Saved passwords.
        "Login Data", "Login Data-journal",
        // The last session's tabs, so the window does not restore them.
        "Sessions", "Current Session", "Current Tabs", "Last Session", "Last Tabs"
    };
    private static readonly string ReservedFile = Path.Combine(Base, "reserved-profiles.json");

    // ---- window watcher: report which portal window is in front ----
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    // ---- logging ----
    private static void Log(string file, string text)
    {
        // Logging failures are ignored so a log problem never changes a reply.
        try
        {
            Directory.CreateDirectory(Base);
            File.AppendAllText(Path.Combine(Base, file), DateTime.UtcNow.ToString("o") + " " + text + Environment.NewLine);
        }
        catch { }
    }

    // ---- entry point ----
    [STAThread]
    private static int Main(string[] args)
    {
        Directory.CreateDirectory(Base);
        // Isolated child: argv = --isolated <target-url> <portal-url|-> [session] [browser] [wait] [profile-dir].
        // The portal argument lets the record identify which portal the window was opened for.
        if (args.Length >= 2 && args[0] == "--isolated")
            return Isolated(
                args[1],
                args.Length > 2 ? args[2] : "",
                args.Length > 3 ? args[3] : "",
                args.Length > 4 ? args[4] : "chrome",
                args.Length > 5 && args[5] == "uso",
                args.Length > 6 ? args[6] : null);
        return Host(args);
    }

    // ---- native messaging host loop ----
    private static int Host(string[] args)
    {
        Log("host.log", "host started by " + string.Join(" ", args));
        var stdin = Console.OpenStandardInput();
        // Kept in a static so the watcher thread can send events; nothing else may write to
        // stdout, or the length-prefixed framing breaks.
        stdout = Console.OpenStandardOutput();

        var header = new byte[4];
        while (true)
        {
            // False means the browser closed stdin, so the loop ends and the process exits.
            if (!ReadExactly(stdin, header, 4)) break;
            // The length prefix is in the machine's native byte order, which BitConverter also
            // uses, so the four header bytes convert directly.
            int len = BitConverter.ToInt32(header, 0);
            // A zero, negative or over 1 MiB (1048576) length ends the host rather than skipping
            // the message, because the stream cannot be re-synchronised after a bad header.
            if (len <= 0 || len > 1024 * 1024) break;
            var buf = new byte[len];
            if (!ReadExactly(stdin, buf, len)) break;

            object reply;
            try
            {
                var msg = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(buf));
                reply = Handle(msg);
            }
            catch (Exception ex)
            {
                // Any failure becomes an error reply, so the extension always gets exactly one
                // reply per request and the loop keeps running.
                reply = new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } };
                Log("host.log", "error " + ex);
            }
            Send(reply);
        }
        return 0;
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked for, so this loops until exactly n bytes
    /// arrive; a read of 0 means end of stream.
    /// </summary>
    private static bool ReadExactly(Stream s, byte[] buf, int n)
    {
        int got = 0;
        while (got < n)
        {
            int r = s.Read(buf, got, n - got);
            if (r <= 0) return false;
            got += r;
        }
        return true;
    }

    private static void Send(object message)
    {
        var json = Json.Serialize(message);
        var data = Encoding.UTF8.GetBytes(json);
        // The watcher thread also calls Send, so header and body are written under one lock;
        // otherwise two messages could interleave and break the framing.
        lock (OutLock)
        {
            stdout.Write(BitConverter.GetBytes(data.Length), 0, 4);
            stdout.Write(data, 0, data.Length);
            stdout.Flush();
        }
    }

    // ---- message handling ----
    private static string Str(Dictionary<string, object> m, string key)
    {
        object v;
        // Null for a null message, a missing key or a non-string value such as a number.
        return m != null && m.TryGetValue(key, out v) && v is string ? (string)v : null;
    }

    private static object Handle(Dictionary<string, object> msg)
    {
        var action = Str(msg, "action");

        if (action == "ping")
            return new Dictionary<string, object> { { "ok", true }, { "version", Version } };

        if (action == "open")
        {
            Uri uri;
            if (!Uri.TryCreate(Str(msg, "url") ?? "", UriKind.Absolute, out uri) ||
                (uri.Scheme != "https" && uri.Scheme != "http"))
                return new Dictionary<string, object> { { "ok", false }, { "error", "Only http and https URLs can be opened." } };

            // Record which portal this window is for. Only a portal origin (scheme://host:port/)
            // is accepted: the extension closes windows by this value, so it must not be
            // loosely matchable.
            var portal = Str(msg, "portal") ?? "";
            Uri portalUri;
            bool portalOk = portal != ""
                && Uri.TryCreate(portal, UriKind.Absolute, out portalUri)
                && portalUri.AbsolutePath == "/"
                && portal.TrimEnd('/') == portalUri.GetLeftPart(UriPartial.Authority);
            // A rejected portal is stored as no portal, so only a closeSessions without a portal
            // closes that window.
            if (!portalOk) portal = "";

            var browser = Str(msg, "browser") == "edge" ? "edge" : "chrome";
            if (BrowserPath(browser) == null)
                return new Dictionary<string, object> { { "ok", false }, { "error", (browser == "edge" ? "Microsoft Edge" : "Google Chrome") + " was not found on this PC." } };

            var waitFor = Str(msg, "waitFor") == "uso" ? "uso" : "none";
            int max = MaxProfiles(msg);
            var chosen = PickProfile(browser, max);
            if (chosen == null) return PoolFull(max);
            // Reserved before the child starts so a second open arriving meanwhile picks another
            // slot; the child releases this reservation.
            Reserve(chosen);
            // The "N" format gives 32 hex digits without hyphens; the first 12 serve as the id.
            var session = Guid.NewGuid().ToString("N").Substring(0, 12);

            // Launch a dedicated, isolated child process that opens the browser window for
            // this session in the chosen profile.
            var self = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Positions are fixed because Isolated reads them by index. "-" keeps the portal slot
            // filled and is mapped back to empty there. Session, browser and waitFor are left
            // unquoted because they are hex or fixed words.
            self.Arguments = "--isolated " + Quote(uri.AbsoluteUri) + " " + Quote(portal == "" ? "-" : portal)
                + " " + session + " " + browser + " " + waitFor + " " + Quote(chosen);
            // The child outlives this request and records its own browser pid; the host replies
            // without waiting for it.
            using (var p = Process.Start(self))
                Log("host.log", "open " + session + " " + browser + " " + uri.AbsoluteUri + " pid " + p.Id);
            return new Dictionary<string, object> { { "ok", true }, { "session", session }, { "mode", "persistent" } };
        }

        if (action == "closeSessions")
            return CloseSessions(Str(msg, "portal"));

        if (action == "closeSession")
            return CloseSession(msg);

        if (action == "list")
            return ListSessions();

        if (action == "deleteTempProfiles")
            return DeleteTempProfiles(Str(msg, "prefix"));

        if (action == "reserveProfile")
            return ReserveProfile(Str(msg, "browser") == "edge" ? "edge" : "chrome", MaxProfiles(msg));

        if (action == "adopt")
            return Adopt(Str(msg, "folder"), Str(msg, "profile"), Str(msg, "browser") == "edge" ? "edge" : "chrome", Str(msg, "portal"));

        if (action == "watch")
        {
            StartWatching();
            return new Dictionary<string, object> { { "ok", true }, { "watching", true } };
        }

        return new Dictionary<string, object> { { "ok", false }, { "error", "Unknown action." } };
    }

    private static string Quote(string s)
    {
        // Embedded double quotes are removed so a value cannot end its own quoting and add
        // arguments.
        return "\"" + s.Replace("\"", "") + "\"";
    }

    // ----- session registry (one JSON list shared by every host process) -----

    private class Session { public int pid; public string dir; public string portal; public string session; public string started; public bool temp; }

    // Held while a process reads or rewrites the sessions or the reserved-profiles file, which
    // every host and isolated child shares: two rewrites at once would lose a record, and on
    // Windows an access fails while another process has the file open. The monitor keeps out this
    // process's other threads, the byte lock on the lock file the other processes.
    private sealed class SharedFilesLock : IDisposable
    {
        private static readonly object Gate = new object();
        private readonly FileStream file;

        public SharedFilesLock()
        {
            Monitor.Enter(Gate);
            file = new FileStream(Path.Combine(Base, "shared-files.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            while (true)
            {
                try { file.Lock(0, 1); return; }
                catch (IOException) { Thread.Sleep(50); }
            }
        }

        public void Dispose() { file.Dispose(); Monitor.Exit(Gate); }
    }

    private static List<Session> ReadSessions()
    {
        // A missing or unreadable file, as on first run, reads as an empty list.
        try { return Json.Deserialize<List<Session>>(File.ReadAllText(SessionsFile)) ?? new List<Session>(); }
        catch { return new List<Session>(); }
    }

    private static void WriteSessions(List<Session> list)
    {
        File.WriteAllText(SessionsFile, Json.Serialize(list));
    }

    private static bool Alive(int pid)
    {
        // GetProcessById throws for an unknown pid, which counts as not alive.
        try { return !Process.GetProcessById(pid).HasExited; } catch { return false; }
    }

    // Removes temporary profile folders (<prefix><digits> under TEMP) that no browser is
    // still using.
    private static object DeleteTempProfiles(string prefix)
    {
        // Prefix example: "tmp" matches the folders "tmp7" and "tmp123", but not "tmp" itself or
        // "tmp12a".
        if (prefix == null || !System.Text.RegularExpressions.Regex.IsMatch(
            prefix, "^[A-Za-z][A-Za-z0-9_-]{0,30}$"))
            return new Dictionary<string, object> { { "ok", false }, { "error", "The prefix must start with a letter and contain only letters, digits, - and _." } };
        var pattern = new System.Text.RegularExpressions.Regex(
            "^" + System.Text.RegularExpressions.Regex.Escape(prefix) + "[0-9]{1,20}$");

        var candidates = Directory.GetDirectories(Path.GetTempPath()).Where(d => pattern.IsMatch(Path.GetFileName(d))).ToList();
        int deleted = 0, inUse = 0;
        foreach (var dir in candidates)
        {
            // Chrome may still be releasing a window that was just closed. Retry briefly,
            // but leave genuinely running profiles alone.
            bool busy = InUse(dir);
            // Up to 10 retries of 500 ms, so each busy folder can hold the reply for about 5
            // seconds.
            for (int wait = 0; wait < 10 && busy; wait++)
            {
                Thread.Sleep(500);
                busy = InUse(dir);
            }
            if (busy) { inUse++; continue; }
            try { Directory.Delete(dir, true); deleted++; }
            catch { if (Directory.Exists(dir)) inUse++; else deleted++; }
        }
        Log("host.log", "deleteTempProfiles " + prefix + ": deleted " + deleted + ", in use " + inUse);
        return new Dictionary<string, object> { { "ok", true }, { "deleted", deleted }, { "inUse", inUse } };
    }

    // Registers a browser window the extension did not open itself. Given its profile folder
    // and browser, this finds the real process, records it and makes the portal manageable
    // without relaunching the window.
    private static object Adopt(string folder, string profile, string browser, string portal)
    {
        // Exactly one of folder/profile identifies the window. `folder` is a TEMP folder
        // name (<prefix><digits>), `profile` is a configured pool slot (parallel-N).
        bool tempWin = profile == null;
        // A non-null profile always wins, so folder is only checked for TEMP windows. Example
        // folder: "tmp42".
        if (tempWin && (folder == null || !System.Text.RegularExpressions.Regex.IsMatch(
            folder, "^[A-Za-z][A-Za-z0-9_-]{0,30}[0-9]{1,20}$")))
            return new Dictionary<string, object> { { "ok", false }, { "error", "The folder must be <prefix><digits> (letters, digits, - and _)." } };
        if (!tempWin && !System.Text.RegularExpressions.Regex.IsMatch(profile, "^parallel-[0-9]{1,2}$"))
            return new Dictionary<string, object> { { "ok", false }, { "error", "The profile must be parallel-<number>." } };
        // Without an absolute URL whose path is "/", no portal is recorded and only a
        // closeSessions without a portal reaches the window.
        if (string.IsNullOrEmpty(portal) || !Uri.TryCreate(portal, UriKind.Absolute, out var pu) || pu.AbsolutePath != "/")
            portal = null;

        var dir = tempWin ? Path.Combine(Path.GetTempPath(), folder) : Path.Combine(PoolDir(browser), profile);
        // The name must be followed by a quote, whitespace or the end, so "tmp4" does not match a
        // browser started with "tmp42", nor "parallel-1" one with "parallel-12".
        var marker = "(\"|\\s|$)";
        // Pool slots are matched together with their pool folder, e.g. "profiles\parallel-3". This
        // way an Edge slot does not match a Chrome one.
        folder = tempWin ? folder : Path.GetFileName(PoolDir(browser)) + "\\" + profile;
        var pattern = new System.Text.RegularExpressions.Regex(
            @"--user-data-dir=""?[^""]*\\" + System.Text.RegularExpressions.Regex.Escape(folder) + marker,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        int pid = 0;
        // 360 tries of 500 ms is 180 s. During that time the host loop handles no other request,
        // though watcher events are still sent.
        for (int attempt = 0; attempt < 360 && pid == 0; attempt++)  // up to 3 min: the user may start the window well after this request
        {
            pid = FindBrowser(pattern);
            if (pid == 0) Thread.Sleep(500);
        }
        // Releases the reservation from reserveProfile whether or not a browser was found.
        if (!tempWin) Unreserve(dir);
        if (pid == 0)
        {
            Log("host.log", "adopt " + folder + ": no browser found");
            return new Dictionary<string, object> { { "ok", false }, { "error", "No browser was started with the profile " + folder + "." } };
        }

        var session = Guid.NewGuid().ToString("N").Substring(0, 12);
        using var held = new SharedFilesLock();
        // Drops dead records and any earlier record for the same pid, so adopting one window twice
        // leaves a single record.
        var list = ReadSessions().Where(s => Alive(s.pid) && s.pid != pid).ToList();
        list.Add(new Session { pid = pid, dir = dir, portal = portal, session = session,
            started = DateTime.UtcNow.ToString("o"), temp = tempWin });
        WriteSessions(list);
        Log("host.log", "adopt " + folder + " pid " + pid + " session " + session + " for portal " + (portal ?? "(none)"));
        return new Dictionary<string, object> { { "ok", true }, { "session", session }, { "pid", pid } };
    }

    private static int FindBrowser(System.Text.RegularExpressions.Regex pattern)
    {
        try
        {
            using (var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'chrome.exe' OR Name = 'msedge.exe'"))
            using (var results = searcher.Get())
            foreach (System.Management.ManagementObject proc in results)
            using (proc)
            {
                var cmd = proc["CommandLine"] as string;
                // Browser helper processes (renderer, GPU and the like) carry "--type="; skipping
                // them leaves the main browser process, which is the one closed later.
                if (cmd == null || cmd.Contains("--type=") || !pattern.IsMatch(cmd)) continue;
                return Convert.ToInt32(proc["ProcessId"]);
            }
        }
        catch (Exception ex) { Log("host.log", "process search failed: " + ex.Message); }
        // 0 means no match, or that the WMI query failed.
        return 0;
    }

    // ----- profile pool: a fixed set of persistent per-browser profiles -----

    private static string PoolDir(string browser)
    {
        return Path.Combine(Base, browser == "edge" ? "profiles-edge" : "profiles");
    }

    // The extension passes its configured maximum (default 9, limited to 1-50).
    private static int MaxProfiles(Dictionary<string, object> msg)
    {
        object raw;
        // Accepts a JSON number or numeric string. A missing value or one that does not parse,
        // such as 3.5, gives 9. Then "0" becomes 1 and 120 becomes 50.
        int n = msg != null && msg.TryGetValue("maxProfiles", out raw) && raw != null
            && int.TryParse(Convert.ToString(raw), out n) ? n : 9;
        return Math.Max(1, Math.Min(50, n));
    }

    private static string PickProfile(string browser, int max)
    {
        // Slots are numbered from 1, and the lowest free one wins.
        for (int i = 1; i <= max; i++)
        {
            var dir = Path.Combine(PoolDir(browser), "parallel-" + i);
            // InUse deletes a stale lockfile as a side effect, so a slot left by a crashed browser
            // counts as free.
            if (!InUse(dir) && !IsReserved(dir)) return dir;
        }
        return null;
    }

    private static object PoolFull(int max)
    {
        Log("host.log", "no free profile (maximum " + max + ")");
        return new Dictionary<string, object> {
            { "ok", false },
            { "code", "no-free-profile" },
            { "error", "All " + max + " separate browser profiles are in use. Close one of the separate windows, then try again." }
        };
    }

    private static object ReserveProfile(string browser, int max)
    {
        var chosen = PickProfile(browser, max);
        if (chosen == null) return PoolFull(max);
        // Created now so the user can start a browser on it. The returned path keeps
        // %LOCALAPPDATA% unexpanded.
        Directory.CreateDirectory(chosen);
        int cleared = ClearSignInData(chosen);
        Reserve(chosen);
        var folder = Path.GetFileName(chosen);
        var pool = Path.GetFileName(PoolDir(browser));
        Log("host.log", "reserveProfile " + pool + "\\" + folder + " | cleared " + cleared + " sign-in stores");
        return new Dictionary<string, object> {
            { "ok", true },
            { "profile", folder },
            { "path", "%LOCALAPPDATA%\\SecureSessionLauncher\\" + pool + "\\" + folder }
        };
    }

    private static Dictionary<string, object> ReadReserved()
    {
        try { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(ReservedFile)) ?? new Dictionary<string, object>(); }
        catch { return new Dictionary<string, object>(); }
    }

    private static bool IsReserved(string dir)
    {
        object t;
        // Keys are lower-cased so different spellings of one Windows path find the same entry; an
        // expired time counts as not reserved.
        using var held = new SharedFilesLock();
        return ReadReserved().TryGetValue(dir.ToLowerInvariant(), out t) &&
            DateTime.UtcNow < DateTime.Parse(Convert.ToString(t)).ToUniversalTime();
    }

    // Short reservation bridging the moment between choosing a profile and Chrome
    // writing its lock file, so two portals opening together never share one profile.
    private static void Reserve(string dir)
    {
        // Expired entries are dropped on every write so the file stays small. The 3-minute
        // lifetime equals Adopt's longest wait.
        using var held = new SharedFilesLock();
        var r = ReadReserved().Where(kv => DateTime.UtcNow < DateTime.Parse(Convert.ToString(kv.Value)).ToUniversalTime())
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        r[dir.ToLowerInvariant()] = DateTime.UtcNow.AddMinutes(3).ToString("o");
        try { File.WriteAllText(ReservedFile, Json.Serialize(r)); } catch { }
    }

    private static void Unreserve(string dir)
    {
        using var held = new SharedFilesLock();
        var r = ReadReserved();
        // The file is rewritten only when an entry was actually removed.
        if (r.Remove(dir.ToLowerInvariant()))
            try { File.WriteAllText(ReservedFile, Json.Serialize(r)); } catch { }
    }

    private static object ListSessions()
    {
        using var held = new SharedFilesLock();
        var ids = ReadSessions().Where(s => Alive(s.pid) && !string.IsNullOrEmpty(s.session)).Select(s => s.session).ToList<object>();
        return new Dictionary<string, object> { { "ok", true }, { "sessions", ids } };
    }

    private static object CloseSessions(string portal)
    {
        // A null portal matches every record, including those without a portal; a given portal
        // must match the stored text exactly.
        return Close(s => portal == null || s.portal == portal, "closeSessions " + (portal ?? "(all)"));
    }

    // Close exactly the named sessions; every other window is untouched.
    private static object CloseSession(Dictionary<string, object> msg)
    {
        object raw;
        // The serializer turns a JSON array into an enumerable of objects. Non-string items are
        // dropped, and a plain string is excluded because it would enumerate as characters.
        var ids = new HashSet<string>(
            msg.TryGetValue("sessions", out raw) && raw is System.Collections.IEnumerable && !(raw is string)
            ? ((System.Collections.IEnumerable)raw).OfType<string>() : Enumerable.Empty<string>());
        if (ids.Count == 0) return new Dictionary<string, object> { { "ok", false }, { "error", "No sessions given." } };
        return Close(s => s.session != null && ids.Contains(s.session), "closeSession");
    }

    private static object Close(Func<Session, bool> which, string label)
    {
        using var held = new SharedFilesLock();
        var list = ReadSessions();
        var mine = list.Where(which).ToList();
        int closed = 0, forced = 0;
        foreach (var s in mine)
        {
            if (Alive(s.pid))
            {
                // taskkill without /F asks the browser to close its window. If Chrome ignores
                // that request, force this process tree.
                RunHidden("taskkill", "/PID " + s.pid);
                // 16 waits of 500 ms give about 8 s to close gracefully; the forced kill takes the
                // whole tree, and the 1.5 s pause lets files be released before clearing or
                // deleting.
                for (int wait = 0; wait < 16 && Alive(s.pid); wait++) Thread.Sleep(500);
                if (Alive(s.pid))
                {
                    RunHidden("taskkill", "/PID " + s.pid + " /T /F");
                    forced++;
                    Thread.Sleep(1500);
                }
                // Closed counts every live window, including forced ones, so forced is always at
                // most closed.
                closed++;
            }
            if (s.temp)
            {
                // Best effort: delete an ordinary temporary profile after Chrome has
                // released its files (it retains a temporary lock briefly during shutdown).
                bool deleted = false;
                for (int attempt = 0; attempt < 10 && !deleted; attempt++)
                {
                    // A folder that no longer exists also counts as deleted.
                    try { if (Directory.Exists(s.dir)) Directory.Delete(s.dir, true); deleted = true; }
                    catch { Thread.Sleep(500); }
                }
                Log("host.log", label + " pid " + s.pid + (Alive(s.pid) ? " STILL RUNNING" : " closed")
                    + (deleted ? " deleted " : " could not delete ") + s.dir);
            }
            else
            {
                // A pool profile is cleared on close instead of deleted, so it is always
                // ready to sign in fresh.
                int cleared = ClearSignInData(s.dir);
                Log("host.log", label + " pid " + s.pid + (Alive(s.pid) ? " STILL RUNNING" : " closed")
                    + " cleared " + cleared + " sign-in stores");
            }
        }
        // Closed records are dropped even if their process is still running, and dead records are
        // pruned too. Contains compares references, which works because mine holds objects from
        // list.
        WriteSessions(list.Where(s => !mine.Contains(s) && Alive(s.pid)).ToList());
        return new Dictionary<string, object> { { "ok", true }, { "closed", closed }, { "forced", forced } };
    }

    private static void RunHidden(string exe, string arguments)
    {
        // Waits at most 5 s; a failure to start is ignored.
        try { using (var t = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true })) t.WaitForExit(5000); }
        catch { }
    }

    // Removes the browser's sign-in state from a profile folder so the next window opens
    // signed out. Missing entries are fine; returns how many were removed.
    private static int ClearSignInData(string dir)
    {
        int removed = 0;
        foreach (var rel in SignInData)
        {
            // Only the "Default" profile inside the user data folder is cleared.
            var target = Path.Combine(dir, "Default", rel);
            try
            {
                // Counts only entries that existed; one that is locked is skipped and not counted.
                if (Directory.Exists(target)) { Directory.Delete(target, true); removed++; }
                else if (File.Exists(target)) { File.Delete(target); removed++; }
            }
            catch { }
        }
        return removed;
    }

    // ---- window watcher ----
    // Polls the foreground window's owning process and reports a *change* to the browser
    // extension: a recorded session's window as "focused", an ordinary Chrome or Edge
    // window as "browserFront".
    private static void StartWatching()
    {
        // One watcher per host process; a repeated "watch" changes nothing but still replies ok.
        if (watcher != null) return;
        watcher = new Thread(() =>
        {
            uint last = 0;
            while (true)
            {
                uint pid;
                GetWindowThreadProcessId(GetForegroundWindow(), out pid);
                // Only a change of foreground process is reported. A pid of 0 leaves last
                // unchanged, so coming back to the same window after the desktop is not reported
                // again.
                if (pid != 0 && pid != last)
                {
                    last = pid;
                    // The file is re-read on each change, so records written by other processes
                    // are seen.
                    using var held = new SharedFilesLock();
                    var hit = ReadSessions().FirstOrDefault(x => x.pid == (int)pid && !string.IsNullOrEmpty(x.session));
                    if (hit != null)
                    {
                        Send(new Dictionary<string, object> { { "event", "focused" }, { "session", hit.session } });
                        Log("host.log", "focused " + hit.session + " pid " + pid);
                    }
                    else
                    {
                        // Not one of our portal windows: report when an ordinary browser
                        // window is in front.
                        string name = "";
                        try { name = Process.GetProcessById((int)pid).ProcessName; } catch { }
                        if (name.Equals("chrome", StringComparison.OrdinalIgnoreCase) ||
                            name.Equals("msedge", StringComparison.OrdinalIgnoreCase))
                            Send(new Dictionary<string, object> { { "event", "browserFront" }, { "name", name.ToLowerInvariant() } });
                    }
                }
                Thread.Sleep(150);
            }
        });
        // A background thread, so it does not keep the process alive after stdin closes.
        watcher.IsBackground = true;
        watcher.Start();
        Log("host.log", "watching the foreground window");
    }

    private static string BrowserPath(string browser)
    {
        var exe = browser == "edge" ? "msedge.exe" : "chrome.exe";
        var sub = browser == "edge" ? @"Microsoft\Edge\Application" : @"Google\Chrome\Application";
        // Follow the browser's own install registration first; it finds per-user, per-machine
        // and rarely used install locations without guessing a fixed path.
        var hives = new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser };
        // HKLM is tried before HKCU; the path is the default value of the App Paths key.
        foreach (var key in hives)
        using (var appPaths = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe))
        {
            var registered = appPaths == null ? null : appPaths.GetValue("") as string;
            if (!string.IsNullOrEmpty(registered) && File.Exists(registered))
                return registered;
        }
        // Fall back to the common install locations.
        var roots = new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };
        foreach (var root in roots)
        {
            var path = Path.Combine(root, sub, exe);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    // A profile is in use while its lockfile cannot be deleted. Chrome keeps the lockfile
    // open, so a successful delete means the browser has gone away.
    private static bool InUse(string dir)
    {
        var lockFile = Path.Combine(dir, "lockfile");
        if (!File.Exists(lockFile)) return false;
        // A successful delete also removes a lockfile left behind by a crash.
        try { File.Delete(lockFile); return false; }
        catch { return true; }
    }

    // ---- isolated window (runs in its own child process) ----
    private static int Isolated(string target, string portal, string session, string browser, bool waitForUso, string chosen)
    {
        if (portal == "-") portal = "";
        var browserPath = BrowserPath(browser);
        // The host names the exact pool profile; without one, the first free of 9 slots
        // is used.
        var dir = chosen ?? PickProfile(browser, 9);
        if (browserPath == null || dir == null)
        {
            Log("isolated.log", (browserPath == null ? browser + " not found" : "no free profile") + " for " + target);
            return 1;
        }

        Directory.CreateDirectory(dir);
        // The pool keeps each profile's settings between sessions; the sign-in state is
        // removed so every new window starts signed out.
        Log("isolated.log", "profile " + dir + " | cleared " + ClearSignInData(dir) + " sign-in stores | target " + target);
        // SSL_TEST_DEBUG_PORT is a test hook: when set, the window exposes a DevTools
        // endpoint on that port.
        var dbgPort = Environment.GetEnvironmentVariable("SSL_TEST_DEBUG_PORT");
        var dbg = string.IsNullOrEmpty(dbgPort) ? "" : "--remote-debugging-port=" + dbgPort + " ";
        // Edge: keep its implicit sign-in and sync out of the separate window.
        var quiet = browser == "edge"
            ? "--disable-features=msImplicitSignin --disable-sync "
            : "";
        // Ends with a space so the quoted URL can be appended.
        var common = dbg + quiet + "--user-data-dir=" + Quote(dir) + " --no-first-run --no-default-browser-check --new-window ";

        // Where the USO extension is required but not yet installed in this profile, open a
        // local preparing page first and wait for the extension to appear.
        bool prepare = waitForUso && !UsoInstalled(dir);
        var firstUrl = prepare ? new Uri(PreparingPage()).AbsoluteUri : target;
        var first = Process.Start(new ProcessStartInfo(browserPath, common + Quote(firstUrl)) { UseShellExecute = false });
        Log("isolated.log", "opened " + (prepare ? "the preparing page" : target) + " in " + browser
            + " pid " + first.Id + " for portal " + (portal == "" ? "(none)" : portal));
        // Replaced by the reopened window's pid below, because RecordIsolated keeps one record per
        // profile folder.
        RecordIsolated(first.Id, dir, portal, session);
        // Releases the host's reservation for this folder once the browser holds its lockfile (or
        // has ended), so that an open arriving meanwhile picks another slot.
        for (int wait = 0; wait < 60 && Alive(first.Id) && !InUse(dir); wait++) Thread.Sleep(500);
        Unreserve(dir);

        // The child exits here while the browser keeps running.
        if (!prepare) return 0;   // the extension takes it from here

        // Wait (up to 10 minutes) for USO to install, then reopen the target in the same profile.
        var giveUp = DateTime.UtcNow.AddMinutes(10);
        while (DateTime.UtcNow < giveUp && Alive(first.Id) && !UsoInstalled(dir)) Thread.Sleep(1000);
        if (!Alive(first.Id))
        {
            Log("isolated.log", "the preparing window was closed");
            return 0;
        }
        if (!UsoInstalled(dir))
        {
            Log("isolated.log", "USO extension not installed within 10 minutes");
            return 0;   // leave the user's own window open
        }
        Thread.Sleep(2000);
        // Close the preparing window (gracefully, then forced if it lingers) so the profile
        // releases its lock, and start exactly one replacement window. The folder is reserved
        // again until that window holds the lockfile.
        Reserve(dir);
        RunHidden("taskkill", "/PID " + first.Id);
        // 20 waits of 500 ms allow about 10 s before the tree is forced closed, so the profile is
        // free for the replacement window.
        for (int wait = 0; wait < 20 && Alive(first.Id); wait++) Thread.Sleep(500);
        if (Alive(first.Id)) RunHidden("taskkill", "/PID " + first.Id + " /T /F");
        first = Process.Start(new ProcessStartInfo(browserPath, common + Quote(target)) { UseShellExecute = false });
        RecordIsolated(first.Id, dir, portal, session);
        for (int wait = 0; wait < 60 && Alive(first.Id) && !InUse(dir); wait++) Thread.Sleep(500);
        Unreserve(dir);
        Log("isolated.log", "USO extension installed; reopened " + target + " pid " + first.Id);
        return 0;
    }
    private static void RecordIsolated(int pid, string dir, string portal, string session)
    {
        using var held = new SharedFilesLock();
        // Drops dead records and any earlier record for the same folder, compared as exact text.
        var list = ReadSessions().Where(s => Alive(s.pid) && s.dir != dir).ToList();
        // The owning portal and this session's id travel in the record so several windows
        // of one portal can be closed as a group, or one at a time.
        list.Add(new Session { pid = pid, dir = dir, portal = portal == "" ? null : portal,
            session = session, started = DateTime.UtcNow.ToString("o") });
        WriteSessions(list);
    }

    private static bool UsoInstalled(string dir)
    {
        // Folder present with at least one versioned subfolder containing a manifest.
        var item = Path.Combine(dir, "Default", "Extensions", UsoId);
        try
        {
            // Expected layout: Extensions\<id>\<version>\manifest.json.
            return Directory.Exists(item) &&
                Directory.GetDirectories(item).Any(v => File.Exists(Path.Combine(v, "manifest.json")));
        }
        catch { return false; }
    }

    // Id of the USO browser extension.
    private const string UsoId = "bfffjeneelooklefkmdigdfpnpfnfeac";

    // Writes the local page shown while the extension is being installed.
    private static string PreparingPage()
    {
        var path = Path.Combine(Base, "preparing.html");
        // Rewritten on every call.
        File.WriteAllText(path,
@"<!doctype html><html lang=""en""><head><meta charset=""utf-8""><title>Preparing a separate session</title>
<style>body{font:15px/1.5 ""Segoe UI"",sans-serif;background:#edf2f5;color:#17242c;display:grid;place-items:center;min-height:100vh;margin:0}
.panel{width:min(560px,92vw);background:#fff;border:1px solid #c8d4dc;border-top:5px solid #126b72;border-radius:8px;padding:28px}
h1{font-size:20px;margin:0 0 10px}.muted{color:#4a5b66;font-size:13px}</style></head><body><div class=""panel"">
<h1>Preparing a separate session</h1>
<p>The USO Chrome extension is being installed in this new browser window. The application opens by itself in a few
seconds.</p>
<p class=""muted"">This happens once for each separate-browser profile. The extension is installed by your organisation's
browser policy; if nothing happens within a minute, ask your administrator.</p></div></body></html>",
            Encoding.UTF8);
        return path;
    }
}
