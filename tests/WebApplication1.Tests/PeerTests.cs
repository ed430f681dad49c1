/*
 * Integration tests that run the built peer as a separate process for each test and check its HTTP
 * endpoints, its UDP hello answers and its TCP commands. Each test creates a Peer inside a using,
 * so the process is killed and awaited when the test ends. Mode "1" peers also wait until they
 * have found their own endpoint. Message histories come back as JSON objects keyed by message id.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alpha4.Tests;

public class PeerTests
{
    [Fact]
    public async Task PeerAnswersOnItsUrlsAndEndsOnSigterm()
    {
        using var peer = new Peer("2");

        Assert.Equal(HttpStatusCode.OK, (await peer.Http.GetAsync("/messages")).StatusCode);
        // This uses the kill command, so the test needs a Unix-like host. Once the process has
        // exited, Dispose only waits on it.
        Process.Start("kill", $"-TERM {peer.Process.Id}").WaitForExit();
        Assert.True(peer.Process.WaitForExit(10000), "the peer did not end after SIGTERM");
    }

    [Fact]
    public async Task SwaggerDescribesBothEndpoints()
    {
        using var peer = new Peer("2");

        // Swagger is served here because Peer starts the app in the Development environment. A
        // missing path makes the next indexer throw, which still fails the test.
        var paths = (JObject)JObject.Parse(await peer.Http.GetStringAsync("/swagger/v1/swagger.json"))["paths"]!;
        Assert.NotNull(paths["/messages"]!["get"]);
        Assert.NotNull(paths["/sendMessage"]!["post"]);
    }

    [Fact]
    public async Task MessagesAnswersTheHistory()
    {
        using var peer = new Peer("2");

        var history = JObject.Parse(await peer.Http.GetStringAsync("/messages"));
        Assert.Equal("ok", (string?)history["status"]);
        Assert.Empty((JObject)history["messages"]!);
    }

    [Fact]
    public async Task SendMessageWithoutMessageJsonIsRefused()
    {
        using var peer = new Peer("2");

        Assert.Equal(HttpStatusCode.BadRequest, (await peer.Http.PostAsync("/sendMessage", null)).StatusCode);
    }

    [Fact]
    public void DiscoveryAnswersAHelloWithItsPeerId()
    {
        using var peer = new Peer("1", "alice-peer1");
        // Port 0 lets the OS pick a free local port, and the timeout makes Receive throw instead
        // of hanging when no answer comes.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        udp.Client.ReceiveTimeout = 5000;

        var hello = Encoding.ASCII.GetBytes("{\"command\":\"hello\",\"peer_id\":\"bob-peer1\"}");
        udp.Send(hello, hello.Length, new IPEndPoint(IPAddress.Loopback, 9876));
        var from = new IPEndPoint(IPAddress.Any, 0);
        var answer = JObject.Parse(Encoding.ASCII.GetString(udp.Receive(ref from)));

        Assert.Equal("ok", (string?)answer["status"]);
        Assert.Equal("alice-peer1", (string?)answer["peer_id"]);
    }

    [Fact]
    public async Task SendMessageReachesTheDiscoveredPeersItselfAmongThem()
    {
        using var peer = new Peer("1", "alice-peer1");

        await peer.Http.PostAsync("/sendMessage?messageJson=hello%20bob", null);
        // This polls up to 50 times at 100 ms, about five seconds in all. If the text never
        // appears, Single below fails.
        for (var i = 0; i < 50 && !(await peer.Http.GetStringAsync("/messages")).Contains("hello bob"); i++)
            await Task.Delay(100);

        // Single checks that the message was stored exactly once, even though the sender is also
        // its own only discovered peer.
        var message = ((JObject)JObject.Parse(await peer.Http.GetStringAsync("/messages"))["messages"]!).Properties().Single().Value;
        Assert.Equal("alice-peer1", (string?)message["peerId"]);
        Assert.Equal("hello bob", (string?)message["message"]);
    }

    [Fact]
    public async Task AnAnswerToTheBroadcastBringsAHelloOverTcpAndTheHistory()
    {
        using var peer = new Peer("1");
        foreach (var id in new[] { "m6", "m7" }) // a history longer than 1024 bytes
            Peer.SendTcp($"{{\"command\":\"new_message\",\"message_id\":\"{id}\",\"peer_id\":\"bob-peer1\",\"message\":\"{new string('x', 600)}\"}}");
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        // after five seconds, the next hello that reaches the peer makes it read the answers to its broadcast
        Thread.Sleep(5500);
        var hello = Encoding.ASCII.GetBytes("{\"command\":\"hello\",\"peer_id\":\"bob-peer1\"}");
        udp.Send(hello, hello.Length, new IPEndPoint(IPAddress.Loopback, 9876));

        // Each WaitFor scans all output printed so far, for up to 20 seconds, so these three calls
        // do not check the order of the lines.
        peer.WaitFor("TCP Hello Sent");
        peer.WaitFor("{\"status\":\"ok\",\"messages\":{\"m6\"");
        peer.WaitFor("TEST END TCP Hello");
        // Two entries mean that the history which came back over TCP added no duplicates of m6 and
        // m7.
        Assert.Equal(2, ((JObject)JObject.Parse(await peer.Http.GetStringAsync("/messages"))["messages"]!).Count);
    }

    [Fact]
    public void TcpHelloIsAnsweredWithTheHistory()
    {
        using var peer = new Peer("2");

        // SendTcp reads until the peer closes the connection, so the whole answer is here.
        var history = JObject.Parse(Peer.SendTcp("{\"command\":\"hello\",\"peer_id\":\"bob-peer1\"}"));
        Assert.Equal("ok", (string?)history["status"]);
        Assert.Empty((JObject)history["messages"]!);
    }

    [Fact]
    public async Task ReceivedNewMessageIsListedByMessages()
    {
        using var peer = new Peer("2");

        Peer.SendTcp("{\"command\":\"new_message\",\"message_id\":\"1700000000000\",\"peer_id\":\"bob-peer1\",\"message\":\"hi alice\"}");

        // The message_id sent above is the key of this entry in messages.
        var message = JObject.Parse(await peer.Http.GetStringAsync("/messages"))["messages"]!["1700000000000"]!;
        Assert.Equal("bob-peer1", (string?)message["peerId"]);
        Assert.Equal("hi alice", (string?)message["message"]);
    }
}
