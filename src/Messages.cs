/*
 * Holds the shared message history as one JSON string, which starts as an ok status with an empty
 * messages object.
 */
namespace Alpha4;

public static class Messages
{
    private static object _lock = new object();

    private static string _messages = "{\n  \"status\": \"ok\",\n  \"messages\": {\n  }\n}";

    public static string Value
    {
        get { return _messages; }
        set
        {
            lock (_lock)
            {
                _messages = value;
            }
        }
    }
}
