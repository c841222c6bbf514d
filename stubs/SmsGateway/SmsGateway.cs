// Stand-in for the Teltonika SMS gateway (a device, not to be had here): the calls sms_send, sms_list and
// sms_delete of its HTTP API, on one port of 127.0.0.1 that speaks HTTPS (with a self-signed certificate
// made at start) or plain HTTP, whichever the client opens with.
// Start: SmsGateway PORT USERNAME PASSWORD ["SENDER=TEXT" ...]   (each SENDER=TEXT is an incoming SMS)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SmsGatewayStandIn
{
    public class SmsGateway
    {
        public class Message
        {
            public int Index;
            public string Date;
            public string Sender;
            public string Text;
        }

        readonly string userName;
        readonly string password;
        readonly TcpListener listener;
        readonly X509Certificate2 certificate;
        int lastIndex;

        public List<Message> Inbox { get; } = new List<Message>();
        public List<(string Number, string Text)> Sent { get; } = new List<(string Number, string Text)>();
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public SmsGateway(int port, string userName, string password)
        {
            this.userName = userName;
            this.password = password;
            listener = new TcpListener(IPAddress.Loopback, port);
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            }
        }

        public void Receive(string sender, string text)
        {
            lock (Inbox)
            {
                Inbox.Add(new Message { Index = ++lastIndex, Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Sender = sender, Text = text });
            }
        }

        public SmsGateway Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Handle(client));
                }
            }) { IsBackground = true }.Start();
            return this;
        }

        void Handle(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var first = new byte[1];
                    client.Client.Receive(first, SocketFlags.Peek);
                    Stream stream = client.GetStream();
                    if (first[0] == 0x16) // a TLS handshake
                    {
                        var ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(certificate);
                        stream = ssl;
                    }
                    var reader = new StreamReader(stream);
                    var target = reader.ReadLine().Split(' ')[1];
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    var body = Encoding.UTF8.GetBytes(Answer(target));
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"));
                    stream.Write(body);
                    stream.Flush();
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("SMS gateway stand-in: " + e.Message);
            }
        }

        string Answer(string target)
        {
            var parts = target.Split('?', 2);
            var query = (parts.Length > 1 ? parts[1] : "").Split('&').Select(p => p.Split('=', 2))
                .ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");
            if (query.GetValueOrDefault("username") != userName || query.GetValueOrDefault("password") != password)
            {
                return "Error: wrong user name or password";
            }
            lock (Inbox)
            {
                switch (parts[0])
                {
                    case "/cgi-bin/sms_send":
                        Sent.Add((query["number"], query["text"]));
                        Console.WriteLine(query["number"] + ": " + query["text"]);
                        return "OK";
                    case "/cgi-bin/sms_list":
                        return string.Concat(Inbox.Select(m => "Index: " + m.Index + "\nDate: " + m.Date + "\nSender: " + m.Sender + "\nText: " + m.Text + "\nStatus: unread\n"));
                    case "/cgi-bin/sms_delete":
                        return Inbox.RemoveAll(m => m.Index.ToString() == query["number"]) > 0 ? "OK" : "Error: no such message";
                    default:
                        return "Error: unknown call";
                }
            }
        }

        static void Main(string[] args)
        {
            var gateway = new SmsGateway(int.Parse(args[0]), args[1], args[2]);
            foreach (var incoming in args.Skip(3).Select(a => a.Split('=', 2)))
            {
                gateway.Receive(incoming[0], incoming[1]);
            }
            gateway.Start();
            Console.WriteLine("SMS gateway stand-in on 127.0.0.1:" + gateway.Port + " (HTTPS and HTTP)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
