// Stands in for the ntfy relay server the courier talks to: publish to a topic, poll a topic's messages since the start, health; in memory, on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

/// <summary>
/// Serves one HTTP request per loopback connection on a pool thread and keeps every published
/// message in memory by topic: POST or PUT to /topic stores a JSON line and echoes it, GET
/// /topic/json returns that topic's lines, and GET /v1/health reports healthy.
/// </summary>
public sealed class RelayServer : IDisposable
{
    readonly TcpListener listener;
    readonly Dictionary<string, List<string>> topics = new Dictionary<string, List<string>>();
    int published;

    // Port 0 takes any free port; Address tells which.
    public RelayServer(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(Accept) { IsBackground = true, Name = "Relay" }.Start();
    }

    public string Address => "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

    public void Dispose() => listener.Stop();

    public static void Main(string[] args)
    {
        int port = 0;
        for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "--port") port = int.Parse(args[i + 1]);
        using var server = new RelayServer(port);
        Console.WriteLine("Relay listening on " + server.Address);
        Thread.Sleep(Timeout.Infinite);
    }

    void Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (SocketException) { return; }
            catch (ObjectDisposedException) { return; }
            ThreadPool.QueueUserWorkItem(_ => Serve(client));
        }
    }

    // One request a connection, answered with Connection: close.
    void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var input = new BufferedStream(stream);
                string[] start = ReadLine(input).Split(' ');
                if (start.Length < 2) return;
                int length = 0;
                for (string line; (line = ReadLine(input)).Length > 0;)
                {
                    int colon = line.IndexOf(':');
                    if (colon < 0) continue;
                    string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                    if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) length = int.Parse(value);
                    if (name.Equals("Expect", StringComparison.OrdinalIgnoreCase)) Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                }
                var body = new byte[length];
                for (int read = 0, n; read < length; read += n)
                    if ((n = input.Read(body, read, length - read)) == 0) return;
                string method = start[0], path = start[1].Split('?')[0].Trim('/');
                string[] parts = path.Split('/');
                if (method == "GET" && path == "v1/health") Answer(stream, 200, "{\"healthy\":true}\n");
                else if ((method == "POST" || method == "PUT") && parts.Length == 1 && path.Length > 0) Answer(stream, 200, Publish(path, Encoding.UTF8.GetString(body)));
                else if (method == "GET" && parts.Length == 2 && parts[1] == "json") Answer(stream, 200, Poll(parts[0]));
                else Answer(stream, 404, "{\"error\":\"not found\"}\n");
            }
            catch (IOException) { }
        }
    }

    string Publish(string topic, string text)
    {
        lock (topics)
        {
            string line = JsonSerializer.Serialize(new { id = (++published).ToString(), time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), @event = "message", topic, message = text }) + "\n";
            if (!topics.TryGetValue(topic, out var list)) topics[topic] = list = new List<string>();
            list.Add(line);
            return line;
        }
    }

    string Poll(string topic)
    {
        lock (topics) return topics.TryGetValue(topic, out var list) ? string.Concat(list) : "";
    }

    static void Answer(Stream stream, int status, string text)
    {
        byte[] body = Encoding.UTF8.GetBytes(text);
        Write(stream, "HTTP/1.1 " + status + (status == 200 ? " OK" : " Not Found") + "\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
        stream.Write(body, 0, body.Length);
    }

    static void Write(Stream stream, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    static string ReadLine(Stream stream)
    {
        var bytes = new List<byte>();
        for (int c; (c = stream.ReadByte()) >= 0 && c != '\n';) if (c != '\r') bytes.Add((byte)c);
        return Encoding.ASCII.GetString(bytes.ToArray());
    }
}
