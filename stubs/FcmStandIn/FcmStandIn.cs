// STAND-IN, not the real service: a small local replacement for the Firebase Cloud Messaging
// server (fcm.googleapis.com) and Google's OAuth2 token endpoint (oauth2.googleapis.com), which
// this machine can't reach. It is an HTTP proxy on 127.0.0.1 that answers CONNECT itself, ends
// TLS with the fixed self-signed certificate beside this file, and serves the few requests that
// FirebaseAdmin makes: POST /token, POST /v1/projects/{p}/messages:send and POST /batch.
// Devices whose tokens it was given are "registered"; any other token is answered UNREGISTERED.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FcmStandIn
{
    public sealed class FcmStandInServer : IDisposable
    {
        private static readonly string s_folder = AppContext.BaseDirectory;

        private readonly TcpListener _listener;
        private readonly X509Certificate2 _certificate;
        private readonly HashSet<string> _registeredTokens;
        private readonly HashSet<string> _accessTokens = new HashSet<string>();
        private readonly List<(string Token, string Message)> _deliveries = new List<(string, string)>();
        private int _messageCount;

        public FcmStandInServer(int port, IEnumerable<string> registeredTokens)
        {
            _registeredTokens = new HashSet<string>(registeredTokens);
            _certificate = X509Certificate2.CreateFromPemFile(
                Path.Combine(s_folder, "standin-cert.pem"), Path.Combine(s_folder, "standin-key.pem"));
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _ = AcceptLoopAsync();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// The messages delivered so far to registered tokens: the token and the message JSON.
        /// </summary>
        public IReadOnlyList<(string Token, string Message)> Deliveries
        {
            get { lock (_deliveries) return _deliveries.ToList(); }
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; } // the listener was stopped
                _ = Task.Run(() => ServeConnectionAsync(client));
            }
        }

        private async Task ServeConnectionAsync(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream network = client.GetStream())
                {
                    (string requestLine, _) = ReadHead(network);
                    string[] parts = requestLine?.Split(' ') ?? new string[0];
                    if (parts.Length < 2 || parts[0] != "CONNECT")
                    {
                        WriteResponse(network, 405, "text/plain", "Only CONNECT is served");
                        return;
                    }
                    string host = parts[1].Split(':')[0];
                    Write(network, "HTTP/1.1 200 Connection Established\r\n\r\n");

                    using (var tls = new SslStream(network))
                    {
                        await tls.AuthenticateAsServerAsync(_certificate);
                        while (true)
                        {
                            (string line, Dictionary<string, string> headers) = ReadHead(tls);
                            if (line == null)
                                return;
                            headers.TryGetValue("content-length", out string length);
                            var body = new byte[length == null ? 0 : int.Parse(length)];
                            tls.ReadExactly(body);
                            string[] request = line.Split(' ');
                            (int status, string contentType, string content) = Route(host, request[0], request[1], headers, Encoding.UTF8.GetString(body));
                            WriteResponse(tls, status, contentType, content);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Console.Error.WriteLine($"stand-in: connection ended: {exc.GetType().Name}: {exc.Message}");
            }
        }

        private (int, string, string) Route(string host, string method, string path, Dictionary<string, string> headers, string body)
        {
            const string json = "application/json; charset=UTF-8";
            if (method != "POST")
                return (405, "text/plain", "Method not allowed");

            if (host == "oauth2.googleapis.com" && path == "/token")
            {
                string accessToken = Guid.NewGuid().ToString("N");
                lock (_accessTokens) _accessTokens.Add(accessToken);
                return (200, json, JsonSerializer.Serialize(new { access_token = accessToken, token_type = "Bearer", expires_in = 3600 }));
            }

            if (host != "fcm.googleapis.com")
                return (404, "text/plain", "Unknown host");

            headers.TryGetValue("authorization", out string authorization);
            bool issued;
            lock (_accessTokens)
                issued = authorization != null && authorization.StartsWith("Bearer ") && _accessTokens.Contains(authorization.Substring(7));
            if (!issued)
                return (401, json, "{\"error\":{\"code\":401,\"message\":\"Request had invalid authentication credentials.\",\"status\":\"UNAUTHENTICATED\"}}");

            if (path.StartsWith("/v1/projects/") && path.EndsWith("/messages:send"))
            {
                (int status, string content) = Send(path, body);
                return (status, json, content);
            }
            if (path == "/batch")
                return Batch(headers["content-type"], body);

            return (404, "text/plain", "Unknown path");
        }

        private (int, string) Send(string path, string body)
        {
            string project = path.Split('/')[3];
            JsonElement message = JsonDocument.Parse(body).RootElement.GetProperty("message");
            string token = message.TryGetProperty("token", out JsonElement t) ? t.GetString() : null;
            if (token == null || !_registeredTokens.Contains(token))
            {
                return (404, "{\"error\":{\"code\":404,\"message\":\"Requested entity was not found.\",\"status\":\"NOT_FOUND\","
                    + "\"details\":[{\"@type\":\"type.googleapis.com/google.firebase.fcm.v1.FcmError\",\"errorCode\":\"UNREGISTERED\"}]}}");
            }

            string raw = message.GetRawText();
            lock (_deliveries) _deliveries.Add((token, raw));
            Console.WriteLine($"delivered to {token}: {raw}");
            return (200, JsonSerializer.Serialize(new { name = $"projects/{project}/messages/{Interlocked.Increment(ref _messageCount)}" }));
        }

        /// <summary>
        /// Each part of the multipart body is an application/http request to messages:send. Its
        /// body is what follows the first blank line of the inner request.
        /// </summary>
        private (int, string, string) Batch(string contentType, string body)
        {
            string boundary = contentType.Split("boundary=")[1].Trim('"');
            string replyBoundary = "batch_" + Guid.NewGuid().ToString("N");
            var reply = new StringBuilder();
            foreach (string part in body.Replace("\r\n", "\n").Split("--" + boundary).Skip(1))
            {
                if (part.StartsWith("--"))
                    break;
                string innerRequest = part.Substring(part.IndexOf("\n\n") + 2);
                string[] requestLine = innerRequest.Split('\n')[0].Split(' ');
                string innerBody = innerRequest.Substring(innerRequest.IndexOf("\n\n") + 2);
                (int status, string content) = Send(new Uri(requestLine[1]).AbsolutePath, innerBody);
                reply.Append($"--{replyBoundary}\r\nContent-Type: application/http\r\n\r\n")
                     .Append($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\n")
                     .Append("Content-Type: application/json; charset=UTF-8\r\n\r\n")
                     .Append(content).Append("\r\n");
            }
            reply.Append($"--{replyBoundary}--\r\n");
            return (200, "multipart/mixed; boundary=" + replyBoundary, reply.ToString());
        }

        #region HTTP/1.1

        /// <summary>
        /// Reads a request line and its headers (names in lower case); null at the end of the stream.
        /// </summary>
        private static (string, Dictionary<string, string>) ReadHead(Stream stream)
        {
            var headers = new Dictionary<string, string>();
            string requestLine = ReadLine(stream);
            for (string line = ReadLine(stream); !string.IsNullOrEmpty(line); line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                headers[line.Substring(0, colon).Trim().ToLowerInvariant()] = line.Substring(colon + 1).Trim();
            }
            return (requestLine, headers);
        }

        private static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != '\n')
                bytes.Add((byte)b);
            if (b == -1 && bytes.Count == 0)
                return null;
            return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        private static void WriteResponse(Stream stream, int status, string contentType, string content)
        {
            byte[] body = Encoding.UTF8.GetBytes(content);
            Write(stream, $"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: {contentType}\r\n"
                + $"Content-Length: {body.Length}\r\nConnection: keep-alive\r\n\r\n");
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        #endregion

        /// <summary>
        /// dotnet run --project stubs/FcmStandIn -- PORT [REGISTERED_TOKEN...]
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: FcmStandIn PORT [REGISTERED_TOKEN...]");
                Environment.ExitCode = 2;
                return;
            }
            using (var server = new FcmStandInServer(port, args.Skip(1)))
            {
                Console.WriteLine($"FCM stand-in listening on 127.0.0.1:{server.Port}; registered: {string.Join(", ", args.Skip(1))}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
