using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace Alpha4.Tests;

// One peer: the built program started as its users start it, its console prompt answered with the mode.
// Every peer holds UDP and TCP port 9876, so the tests run one at a time.
public class Peer : IDisposable
{
    public Process Process { get; }
    public List<string> Output { get; } = new();
    public HttpClient Http { get; } = new() { BaseAddress = new Uri("http://127.0.0.1:5000") };

    public Peer(string mode, string peerId = "test-peer1")
    {
        var start = new ProcessStartInfo("dotnet",
            $"WebApplication1.dll --urls http://127.0.0.1:5000 --BroadcastAddress 127.0.0.1 --PeerId {peerId}")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "Development";
        Process = Process.Start(start)!;
        // Lines arrive on another thread, so every use of Output takes this lock. A null Data,
        // sent when the stream ends, is kept as an empty line.
        Process.OutputDataReceived += (_, e) => { lock (Output) Output.Add(e.Data ?? ""); };
        Process.BeginOutputReadLine();
        Process.StandardInput.WriteLine(mode);
        try
        {
            WaitFor("Application started");
            WaitFor("TCP Server is running");
            if (mode == "1")
                WaitFor("Found: 1 Endpoints"); // its own hello, sent to 127.0.0.1
        }
        catch
        {
            // A constructor that throws is never disposed by the caller's using, so the process is
            // ended here to free the ports for the next test.
            Dispose();
            throw;
        }
    }

    public void WaitFor(string text)
    {
        // 200 tries 100 ms apart give about 20 seconds before giving up.
        for (var i = 0; i < 200; i++)
        {
            lock (Output)
                if (Output.Any(line => line.Contains(text)))
                    return;
            Thread.Sleep(100);
        }
        throw new TimeoutException($"the peer never printed '{text}'");
    }

    // Sends one TCP message to the peer's port 9876 and returns its answer.
    public static string SendTcp(string message)
    {
        using var client = new TcpClient("127.0.0.1", 9876);
        var stream = client.GetStream();
        stream.Write(Encoding.ASCII.GetBytes(message));
        // ReadToEnd returns only once the peer closes the connection, so the answer is everything
        // sent before that.
        return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
    }

    public void Dispose()
    {
        if (!Process.HasExited)
            Process.Kill();
        Process.WaitForExit();
    }
}
