/*
 * A command and a peer id that ToString serializes to JSON under the keys command and peer_id;
 * either may be null.
 */
using Newtonsoft.Json;

namespace Alpha4;

public class CommandMessage
{

    [JsonProperty("command")]
    public string? Command { get; set; }
  
    
    [JsonProperty("peer_id")]
    public string? PeerId { get; set; }

    public CommandMessage(string command = null, string peerId = null)
    {
        Command = command;
        PeerId = peerId;
    }

    public override string ToString()
    {
        return JsonConvert.SerializeObject(this);
    }
}
