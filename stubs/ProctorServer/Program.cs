// A plain stand-in for the proctor's server, not that server: it lets the student client run. It
// listens on port 45455 (or the port given as the first argument), frames as TcpRpcClient does (a
// 4-byte little-endian length, then the body), prints what the students send, passes PublicChat on
// to every student, stores print requests under printed/, and sends each line typed on its standard
// input to every student: "frame PATH" as a BF frame, "wallpaper PATH" as a Wallpaper message, any
// other line as it is, as a text frame.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace JalneTix.Stubs.ProctorServer
{
    public static class Program
    {
        private static readonly List<NetworkStream> Students = new List<NetworkStream>();

        public static async Task Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 45455;
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Console.WriteLine("Stand-in proctor server listening on port " + port);
            _ = Task.Run(ReadConsole);

            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            string address = client.Client.RemoteEndPoint.ToString();
            NetworkStream stream = client.GetStream();
            lock (Students) Students.Add(stream);
            Console.WriteLine(address + " connected");
            try
            {
                var reader = new BinaryReader(stream);
                while (true)
                {
                    byte[] body = reader.ReadBytes(reader.ReadInt32());
                    JsonObject message = JsonNode.Parse(body).AsObject();
                    string type = (string)message["Type"];
                    string data = (string)message["Data"];
                    message.Remove("Data");
                    Console.WriteLine(address + " " + message.ToJsonString());

                    if (type == "PublicChat")
                    {
                        Broadcast(body);
                    }
                    else if (type == "PrintRequest")
                    {
                        Directory.CreateDirectory("printed");
                        string path = Path.Combine("printed", Path.GetFileName((string)message["FileName"]));
                        File.WriteAllBytes(path, Convert.FromBase64String(data));
                        Console.WriteLine($"  printed {path} on {message["Printer"]}, {message["Copies"]} copies, {((bool)message["IsColor"] ? "colour" : "black and white")}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(address + " disconnected: " + ex.Message);
            }
            lock (Students) Students.Remove(stream);
            client.Close();
        }

        private static void ReadConsole()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    if (line.StartsWith("frame "))
                    {
                        byte[] image = File.ReadAllBytes(line.Substring(6));
                        byte[] frame = new byte[image.Length + 2];
                        frame[0] = (byte)'B';
                        frame[1] = (byte)'F';
                        image.CopyTo(frame, 2);
                        Broadcast(frame);
                    }
                    else if (line.StartsWith("wallpaper "))
                    {
                        string path = line.Substring(10);
                        var wallpaper = new { Type = "Wallpaper", FileName = Path.GetFileName(path), Data = Convert.ToBase64String(File.ReadAllBytes(path)) };
                        Broadcast(JsonSerializer.SerializeToUtf8Bytes(wallpaper));
                    }
                    else if (line.Length > 0)
                    {
                        Broadcast(Encoding.UTF8.GetBytes(line));
                    }
                }
                catch (IOException ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends one frame to every connected student; each write holds the student's stream, so
        /// frames from the console and from other students do not interleave.
        /// </summary>
        private static void Broadcast(byte[] body)
        {
            byte[] frame = new byte[body.Length + 4];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
            body.CopyTo(frame, 4);
            NetworkStream[] students;
            lock (Students) students = Students.ToArray();
            foreach (NetworkStream student in students)
            {
                try
                {
                    lock (student) student.Write(frame, 0, frame.Length);
                }
                catch (IOException)
                {
                    // That student's own read loop sees the broken link and removes it.
                }
            }
        }
    }
}
