/*
 * Finds peers by UDP broadcast on port 9876 and shares the message history with them over TCP on
 * the same port number. Discover broadcasts a hello, starts the TCP server on its own thread, then
 * loops receiving datagrams, recording each sender and replying with an ok status. When a datagram
 * arrives five seconds or more after the last broadcast, it rebroadcasts and starts ten threads.
 * Each thread takes one reply and sends a TCP hello to its sender, adopting the history that peer
 * returns. The server merges new_message commands into Messages and answers each request that
 * parses as JSON with the whole history, while SendTcp pushes a message to every recorded
 * endpoint.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Alpha4;

public class UDPDiscovery
{
    public static string PeerId { get; set; } = "jdoe-peer1";
    public static string BroadcastAddress { get; set; } = "172.31.255.255";
    /// <summary>
    /// Reply sent to each received discovery datagram; it is rebuilt on every GetInstance call, so
    /// it carries the current PeerId.
    /// </summary>
    private static byte[] discoveryResponse;

    /// <summary>
    /// Hello payload sent by UDP broadcast, rebuilt on every GetInstance call like the reply.
    /// </summary>
    private static Byte[] discoveryBroadcast;
    
    
    /// <summary>
    /// Creates the instance on the first call and returns that same instance afterwards, rebuilding
    /// both payloads each time.
    /// </summary>
    public static UDPDiscovery GetInstance(
        CommandMessage message = null)
    {
        if (singletonInstance == null)
        {
            singletonInstance = new UDPDiscovery();
        }
    
        discoveryResponse = Encoding.ASCII.GetBytes("{\"status\":\"ok\",\"peer_id\":\"" + PeerId + "\"}");
        discoveryBroadcast = Encoding.ASCII.GetBytes("{\"command\":\"hello\",\"peer_id\":\"" + PeerId + "\"}");
        
        return singletonInstance;
    }
    

    /// <summary>
    /// Unbound client used to send discovery replies.
    /// </summary>
    public UdpClient udpServer { get; set; } = new UdpClient();

    /// <summary>
    /// Sends the hello broadcasts, and the reply threads receive on it. A peer answers to the
    /// sender port of the hello, so the answers come back to this socket.
    /// </summary>
    public UdpClient udpBroadcast { get; set; } = new UdpClient();

    /// <summary>
    /// Bound to port 9876 when the instance is constructed, so it receives the hello broadcasts
    /// that peers send to that port.
    /// </summary>
    public UdpClient udpListener { get; set; } = new UdpClient(9876);

    /// <summary>
    /// Overwritten by each Receive with the sender of the datagram, which is then stored and
    /// answered.
    /// </summary>
    public IPEndPoint remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 9876);

    /// <summary>
    /// Set of sender endpoints, so a repeat sender with the same address and port is stored once.
    /// SendTcp uses only the address and connects to it on 9876.
    /// </summary>
    HashSet<IPEndPoint> _ipEndPoints = new HashSet<IPEndPoint>();

    
    private static UDPDiscovery? singletonInstance = null;

    /// <summary>
    /// Logs any exception that SendData lets out and rethrows it.
    /// </summary>
    public void Discover()
    {
        try
        {
            SendData();
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            throw;
        }
    }

    public void SendData()
    {
        try
        {
            // Broadcast must be enabled on the socket before sending to a broadcast address, or
            // Send fails.
            udpBroadcast.EnableBroadcast = true;

     
                udpBroadcast.Send(discoveryBroadcast, discoveryBroadcast.Length, new IPEndPoint(IPAddress.Parse(BroadcastAddress), 9876)); //UPD broadcast
                

            // The TCP server needs its own thread because the receive loop below never returns.
            var thread = new Thread(() =>
            {
                StartServer();
            });
            thread.Start();

            // Measures time since the last broadcast. It is checked only after a datagram arrives,
            // so with no incoming traffic no rebroadcast happens.
            var timerStart = new System.Diagnostics.Stopwatch();
            timerStart.Start();
            
            while (true)
            {
                try
                {
                    Console.WriteLine("Waiting for broadcast");
                    // Blocks until a datagram arrives on 9876 and sets remoteIpEndPoint to its
                    // sender.
                    byte[] receivedBytes = udpListener.Receive(ref remoteIpEndPoint);

                    _ipEndPoints.Add(remoteIpEndPoint);
                    
                    Console.WriteLine($"Received broadcast from {remoteIpEndPoint} :");
                    
                    Console.WriteLine(" " + Encoding.ASCII.GetString(receivedBytes, 0, receivedBytes.Length));
                    
                    Console.WriteLine("send response");
                    
                    // Replies to the sender's address and port, which for a peer's hello is that
                    // peer's broadcast socket.
                    udpServer.Send(discoveryResponse, discoveryResponse.Length, remoteIpEndPoint); // sends response (status)
                    
                    Console.WriteLine($"Found: {_ipEndPoints.Count()} Endpoints");

                    // Example: a datagram 6200 ms after the last restart triggers a rebroadcast,
                    // while one at 4900 ms does not.
                    if (timerStart.ElapsedMilliseconds > 5000)
                    {
                        Console.WriteLine("--- Sending data to broadcast ---");

                            Console.WriteLine($"{discoveryBroadcast} Line 68");
                            udpBroadcast.Send(discoveryBroadcast, discoveryBroadcast.Length,
                                new IPEndPoint(IPAddress.Parse(BroadcastAddress), 9876));

                            // Each of the ten threads blocks for one reply. A round therefore
                            // takes up to ten replies, and threads still waiting carry over into
                            // later rounds.
                            int threadCount = 10;
                            Thread[] threadArray = new Thread[threadCount];

                            for (int i = 0; i < threadCount; i++)
                            {

                                threadArray[i] = new Thread(() =>
                                {
                                    waitForBroadcastResponses();
                                });
                                threadArray[i].Start();

                            }

                            // Starts the next five-second interval from this rebroadcast.
                            timerStart.Restart();

                    }
                }
                catch (Exception e)
                {
                    // An error within one iteration is logged and the loop keeps receiving.
                    Console.WriteLine($"timeout: {e}");
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"Error sending or receiving data: {e}");
        }
    }

    private async Task waitForBroadcastResponses()
    {

        // Receive replaces this starting value with the actual sender of the reply.
        IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Parse(BroadcastAddress), 9876);
        byte[] receivedBytes = udpBroadcast.Receive(ref ipEndPoint);
        
        Console.WriteLine($"Received on Status from {ipEndPoint} : {Encoding.ASCII.GetString(receivedBytes, 0, receivedBytes.Length)} Line 74");

        // The reply's sender port is the peer's UDP reply socket, so SendHelloTcp resets the port
        // to 9876 before connecting.
        SendHelloTcp(ipEndPoint);

        return;

    }

    public async Task StartServer()
    {
        // Start TCP Listener
        TcpListener listener = new TcpListener(IPAddress.Any, 9876);
        // Accepts connections on all interfaces on 9876; TCP and UDP ports are separate, so this
        // can share the number with the UDP listener.
        listener.Start();
        
        Console.WriteLine( " TCP Server is running... Line 96");
        
        while (true)
        {
            // Accept incoming TCP connection
            TcpClient client = listener.AcceptTcpClient();
            Console.WriteLine( "----------------------- TCP Client connected...  TCP Server is running... Line 102 ");
            
            // Not awaited, so the loop goes back to accepting while this client is served.
            HandleClientAsync(client);
        }
    }
    
    public async Task HandleClientAsync(TcpClient client)
    {
        using (NetworkStream stream = client.GetStream())
        {
            // Buffer to store incoming data
            byte[] buffer = new byte[1024];

            // Read Hello from the client
            int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
            Console.WriteLine("Waiting for TCP data... Line 113 ");
            
            // One read of at most 1024 bytes is taken as the whole request and decoded as ASCII.
            string receivedMessage = Encoding.ASCII.GetString(buffer, 0, bytesRead);
            Console.WriteLine("Received Tcp: Line 116 " + receivedMessage);

            try
            {
                var received = JObject.Parse(receivedMessage);
                // A new_message is stored under its message_id, so a repeated id replaces the
                // earlier entry. Other commands, such as hello, only receive the history back.
                if ((string?)received["command"] == "new_message")
                {
                    var history = JsonConvert.DeserializeObject<MessagesResponse>(Messages.Value)!;
                    history.Messages[(string)received["message_id"]!] = new Message
                    {
                        PeerId = (string)received["peer_id"]!,
                        MessageContent = (string)received["message"]!
                    };
                    Messages.Value = JsonConvert.SerializeObject(history);
                }

                // Any request that parsed, whether new_message or hello, gets the full history
                // JSON in reply.
                byte[] data = Encoding.ASCII.GetBytes(Messages.Value);
                Console.WriteLine("**********TCP data sent status ok**********");
                
                stream.WriteAsync(data, 0, data.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // A parse failure is logged and rethrown before anything is written, so the client
                // receives no history.
                throw;
            }
        }
    }
    
    public async Task SendHelloTcp(IPEndPoint sendRemoteIpEndPoint)
    {
        
        Console.WriteLine($"{sendRemoteIpEndPoint.Address} {sendRemoteIpEndPoint.Port}");
        sendRemoteIpEndPoint.Port = 9876;
        
        Console.WriteLine("Sending TCP Hello...");

        using TcpClient client = new TcpClient();
        
        try
        {
            client.Connect(sendRemoteIpEndPoint);
            
            using (NetworkStream stream = client.GetStream())
            {
                byte[] data = Encoding.ASCII.GetBytes(
                    $"{{\"command\":\"hello\",\"peer_id\":\"" + PeerId + "\"}");
                Console.WriteLine("#############TCP Hello Sent###########");

                await stream.WriteAsync(data, 0, data.Length);

                // Reads until the peer closes the connection, so the whole history arrives even
                // beyond 1024 bytes.
                string receivedMessage = await new StreamReader(stream, Encoding.ASCII).ReadToEndAsync();
                Console.WriteLine(receivedMessage);

                // The received text replaces the local history only when it deserializes with a
                // messages object. Invalid JSON throws into the catch below and leaves the history
                // unchanged.
                if (JsonConvert.DeserializeObject<MessagesResponse>(receivedMessage)?.Messages != null)
                {
                    Messages.Value = receivedMessage;
                }
            }

        }
        catch (Exception e)
        {
            Console.WriteLine($"ERROR TCP Hello... {sendRemoteIpEndPoint.Address} {sendRemoteIpEndPoint.Port} ");
        }
        
        Console.WriteLine("TEST END TCP Hello...");

        
    }

    /// <summary>
    /// Sends one new_message command to each recorded endpoint. A failed connect is logged and that
    /// endpoint is skipped.
    /// </summary>
    public async Task SendTcp(string message )
    {
        
        foreach (var sendRemoteIpEndPoint in _ipEndPoints)
        {
            using TcpClient client = new TcpClient();
            try
            {
                client.Connect(sendRemoteIpEndPoint.Address, 9876);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                continue;
            }

            using (NetworkStream stream = client.GetStream())
            {
                // Computed again for each endpoint, so different peers can receive different ids
                // for the same message.
                long message_id = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                try
                {
                    // JsonConvert.ToString quotes and escapes the text so it forms a valid JSON
                    // string value.
                    byte[] data = Encoding.ASCII.GetBytes(
                        $"{{\"command\":\"new_message\",\"message_id\":\"{message_id}\",\"peer_id\":\"{PeerId}\",\"message\":{JsonConvert.ToString(message)}}}");
                    Console.WriteLine("**********TCP data message asmith zprava jdoe**********");
                
                    await stream.WriteAsync(data, 0, data.Length);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    throw;
                }

                byte[] buffer = new byte[1024];
                // Only the first read of up to 1024 bytes of the peer's reply is logged; Messages
                // is not updated from it.
                int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
               
                string receivedMessage = Encoding.ASCII.GetString(buffer, 0, bytesRead);
                Console.WriteLine("Received: "+receivedMessage);
            }
        }
    }
    
}
