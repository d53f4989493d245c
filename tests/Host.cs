using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace SecureSessionHelper.Tests;

/// <summary>
/// Starts the bundled helper as the browser starts it, with a HOME and TMPDIR of its own, the
/// stand-in browsers registered and stubs/ on PATH, and speaks the native messaging protocol with
/// it: replies and unsolicited events are read apart.
/// </summary>
sealed class Host : IDisposable
{
    static readonly string Root = FindRoot();
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    public readonly string Home, Temp;
    readonly Process process;
    readonly BlockingCollection<JsonObject> replies = new(), events = new();

    public Host(bool browsers = true)
    {
        var dir = Directory.CreateTempSubdirectory("secure-session-test-").FullName;
        Home = Directory.CreateDirectory(Path.Combine(dir, "home")).FullName;
        Temp = Directory.CreateDirectory(Path.Combine(dir, "tmp")).FullName;
        var start = new ProcessStartInfo(Path.Combine(Root, "src/bin/Debug/net48/SecureSessionHelper"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["HOME"] = Home;
        start.Environment["TMPDIR"] = Temp;
        start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        if (browsers)
        {
            var register = new ProcessStartInfo(Path.Combine(Root, "stubs/register-browsers"));
            register.Environment["HOME"] = Home;
            Process.Start(register)!.WaitForExit();
        }
        process = Process.Start(start)!;
        new Thread(ReadMessages) { IsBackground = true }.Start();
    }

    public string Base => Path.Combine(Home, ".local/share/SecureSessionLauncher");

    /// <summary>Sends one message and returns the next reply.</summary>
    public JsonObject Send(object message)
    {
        Write(JsonSerializer.SerializeToUtf8Bytes(message));
        return Reply();
    }

    public JsonObject Reply()
    {
        Assert.True(replies.TryTake(out var reply, Timeout), "no reply");
        return reply!;
    }

    public JsonObject Event()
    {
        Assert.True(events.TryTake(out var message, Timeout), "no event");
        return message!;
    }

    /// <summary>Writes one frame: the length in native byte order, then the body.</summary>
    public void Write(byte[] body, int? length = null)
    {
        var stdin = process.StandardInput.BaseStream;
        stdin.Write(BitConverter.GetBytes(length ?? body.Length));
        stdin.Write(body);
        stdin.Flush();
    }

    public bool Exits() => process.WaitForExit(10_000);

    public string[] Sessions() => Send(new { action = "list" })["sessions"]!.AsArray().Select(id => (string)id!).ToArray();

    /// <summary>The stand-in browsers on this host's folders, by pid, their helpers left out.</summary>
    public Dictionary<int, string> Browsers()
    {
        var found = new Dictionary<int, string>();
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
            string command;
            try { command = File.ReadAllText(Path.Combine(dir, "cmdline")).TrimEnd('\0').Replace('\0', ' '); }
            catch (IOException) { continue; }
            if (Regex.IsMatch(command, @"^\S*/(chrome|msedge)\.exe ") && !command.Contains("--type=")
                && (command.Contains(Home) || command.Contains(Temp)))
                found[pid] = command;
        }
        return found;
    }

    /// <summary>Starts a stand-in browser as a user does, and waits until it holds its lockfile.</summary>
    public void StartBrowser(string exe, string userDataDir, string url)
    {
        Process.Start(Path.Combine(Root, "stubs/bin", exe), new[] { "--user-data-dir=" + userDataDir, url }).Dispose();
        Until(() => File.Exists(Path.Combine(userDataDir.Replace('\\', '/'), "lockfile")));
        // The immutable attribute is set just after the file is created.
        Thread.Sleep(200);
    }

    public static void Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow + Timeout;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(100);
        }
    }

    void ReadMessages()
    {
        var stdout = process.StandardOutput.BaseStream;
        var header = new byte[4];
        while (true)
        {
            try { stdout.ReadExactly(header); } catch (EndOfStreamException) { break; }
            var body = new byte[BitConverter.ToInt32(header)];
            stdout.ReadExactly(body);
            var message = JsonNode.Parse(Encoding.UTF8.GetString(body))!.AsObject();
            (message.ContainsKey("event") ? events : replies).Add(message);
        }
        replies.CompleteAdding();
        events.CompleteAdding();
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(10_000)) process.Kill(true);
        }
        // Every browser left on this host's folders is asked to close (SIGTERM), so that none
        // keeps an immutable lockfile.
        foreach (var pid in Browsers().Keys)
            Process.Start("kill", pid.ToString())!.WaitForExit();
        try
        {
            Until(() => Browsers().Count == 0);
            Directory.Delete(Path.GetDirectoryName(Home)!, true);
        }
        catch (Exception) { }
    }

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src/SecureSessionHelper.csproj")))
            dir = Path.GetDirectoryName(dir) ?? throw new InvalidOperationException("the project's root was not found");
        return dir;
    }
}
