/*
 * Runs a minimal web API alongside peer discovery on a background thread, with the mode chosen
 * from console input. GET /messages returns the stored history JSON, and POST /sendMessage hands
 * its text to every endpoint recorded by discovery over TCP.
 */
using Alpha4;


class Program
{
    static void Main(string[] args)
    {
        var thread = new Thread(() =>
        {
            Console.WriteLine("Starting UDP Discovery");
            var client = UDPDiscovery.GetInstance();
            // Input 1 runs discovery, which also starts the TCP server; any other input starts
            // only the server.
            var s = Console.ReadLine();

            if (s == "1")
            {
                Console.WriteLine("Discovering");
                client.Discover();
            }
            else
            {
                client.StartServer();
            }
        });

        var builder = WebApplication.CreateBuilder(args);
        // These overrides are set before the thread starts because GetInstance builds the hello
        // and reply payloads from PeerId at the moment it is called.
        UDPDiscovery.BroadcastAddress = builder.Configuration["BroadcastAddress"] ?? UDPDiscovery.BroadcastAddress;
        UDPDiscovery.PeerId = builder.Configuration["PeerId"] ?? UDPDiscovery.PeerId;
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen();

        var app = builder.Build();

        if (app.Environment.IsDevelopment())
        {
            app.UseSwagger();
            app.UseSwaggerUI();
        }

        app.UseHttpsRedirection();

        app.MapGet("/messages", () => Messages.Value).WithName("messages").WithOpenApi();

        app.MapPost("/sendMessage", (string messageJson) =>
        {
            UDPDiscovery.GetInstance().SendTcp(messageJson);
            return Results.Ok();
        }).WithName("sendMessage").WithOpenApi();


        thread.Start();

        app.Run();
        Environment.Exit(0);
    }
}
