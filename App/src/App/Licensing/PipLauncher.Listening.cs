using System.IO.Pipes;
using System.Net.Sockets;

namespace App.Licensing
{
    internal static partial class PipLauncher
    {
        /// <summary>
        /// Whether something accepts a connection within the timeout: the TCP port on the host, or, for port 0,
        /// the bridge program's own pipe on this machine.
        /// </summary>
        public static bool IsServiceListening(string host, int port, int timeoutMs = 400)
        {
            try
            {
                if (port == 0)
                {
                    using var pipe = new NamedPipeClientStream(".", Haulage.Program.DefaultPipeName);
                    pipe.Connect(timeoutMs);
                    return true;
                }
                using var client = new TcpClient();
                return client.ConnectAsync(host, port).Wait(timeoutMs) && client.Connected;
            }
            catch
            {
                return false;
            }
        }
    }
}
