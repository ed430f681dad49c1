/*
 * JSON shapes for the message history: a status plus a dictionary of messages, each with its
 * sender's peer id and text.
 */
using Newtonsoft.Json;

namespace Alpha4;

public class Message
{
    [JsonProperty("peerId")]
    public string PeerId { get; set; }
    
    [JsonProperty("message")]
    public string MessageContent { get; set; }
}

public class MessagesResponse
{
    [JsonProperty("status")]
    public string Status { get; set; }
    
    [JsonProperty("messages")]
    public Dictionary<string, Message> Messages { get; set; }
}
