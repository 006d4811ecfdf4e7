using System;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    /// <summary>
    /// Status lines from the server to whoever runs it: the host program's console.
    /// </summary>
    public static class ServerMessage
    {
        public static void SendMessage(string caption, string text, long installationId)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{installationId}] {caption}: {text}");
        }
    }
}
