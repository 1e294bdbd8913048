// Stand-in for the Discord client's local IPC endpoint (pipe discord-ipc-0): answers the handshake
// with READY and prints each rich-presence activity update it is sent. Frames are a 4-byte opcode
// and a 4-byte payload length in machine byte order, then the UTF-8 JSON payload: opcode 0 is the
// handshake, 1 a command (SET_ACTIVITY), 2 closes. Runs until stopped.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace DiscordStandIn
{
    internal static class Program
    {
        private const string PipeName = "discord-ipc-0";
        private const string Ready = "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"v\":1,\"user\":{\"id\":\"0\",\"username\":\"stand-in\"}},\"nonce\":null}";

        private static async Task Main()
        {
            Console.WriteLine("[discord stand-in] listening on " + PipeName);
            while (true)
            {
                var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                _ = Task.Run(() => Serve(pipe));
            }
        }

        private static async Task Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    while (true)
                    {
                        byte[] header = await ReadExactly(pipe, 8);
                        int opcode = BitConverter.ToInt32(header, 0);
                        string payload = Encoding.UTF8.GetString(await ReadExactly(pipe, BitConverter.ToInt32(header, 4)));
                        Console.WriteLine($"[discord stand-in] {DateTime.Now:HH:mm:ss} {(opcode == 0 ? "handshake" : opcode == 1 ? "command" : opcode == 2 ? "close" : "opcode " + opcode)} {payload}");
                        if (opcode == 0)
                        {
                            byte[] ready = Encoding.UTF8.GetBytes(Ready);
                            await pipe.WriteAsync(BitConverter.GetBytes(1));
                            await pipe.WriteAsync(BitConverter.GetBytes(ready.Length));
                            await pipe.WriteAsync(ready);
                            await pipe.FlushAsync();
                        }
                        else if (opcode == 2)
                        {
                            return;
                        }
                    }
                }
                catch (IOException)
                {
                    Console.WriteLine("[discord stand-in] client gone");
                }
            }
        }

        private static async Task<byte[]> ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            await stream.ReadExactlyAsync(buffer);
            return buffer;
        }
    }
}
