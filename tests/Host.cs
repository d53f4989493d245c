using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace SecureSessionHelper.Tests;

/// <summary>
/// Starts the bundled helper as the browser starts it, with a HOME and TMPDIR of its own, and
/// speaks the native messaging protocol with it: replies and unsolicited events are read apart.
/// </summary>
sealed class Host : IDisposable
{
    static readonly string Root = FindRoot();
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    public readonly string Home, Temp;
    readonly Process process;
    readonly BlockingCollection<JsonObject> replies = new(), events = new();

    public Host()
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
        process = Process.Start(start)!;
        new Thread(ReadMessages) { IsBackground = true }.Start();
    }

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

    /// <summary>Writes one frame: the length in native byte order, then the body.</summary>
    public void Write(byte[] body, int? length = null)
    {
        var stdin = process.StandardInput.BaseStream;
        stdin.Write(BitConverter.GetBytes(length ?? body.Length));
        stdin.Write(body);
        stdin.Flush();
    }

    public bool Exits() => process.WaitForExit(10_000);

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
        try { Directory.Delete(Path.GetDirectoryName(Home)!, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src", "SecureSessionHelper.csproj")))
            dir = Path.GetDirectoryName(dir) ?? throw new InvalidOperationException("the project's root was not found");
        return dir;
    }
}
