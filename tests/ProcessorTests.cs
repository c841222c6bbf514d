using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HostStandIn;
using netDumbster.smtp;
using SmsGatewayStandIn;
using Xunit;

namespace BRARETIA.SmtpSmsProcessor.Tests
{
    public class ProcessorTests
    {
        const string Body = "Fire alarm in zone 3";

        /// <summary>
        /// Binding port 0 makes the OS pick an unused port. The listener is stopped again so the
        /// processor can bind that number itself.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Starts the processor as the host stand-in does, on a thread of its own, and gives its SMTP port
        // and a call that cancels it and tells whether it ended.
        static (int, Func<bool>) StartProcessor(string className, SmsGateway gateway, string password, params string[] settings)
        {
            var port = FreePort();
            // Create applies settings in order, so when a name appears twice the later value wins.
            // The test's own settings come before the port, gateway address and password.
            var processor = ProcessorHost.Create(className, settings.Concat(new[] {
                "LocalSmtpPort=" + port, "SmsGatewayAddress=127.0.0.1:" + gateway.Port, "SmsGatewayPassword=" + password }));
            // Execute does not return until the processor stops, so it runs on its own thread.
            // IsBackground keeps that thread from holding the test process open.
            var thread = new Thread(() => processor.Execute()) { IsBackground = true };
            thread.Start();
            // Join gives false if the thread has not ended within 5000 ms of the cancel.
            return (port, () => { processor.Cancel(); return thread.Join(5000); });
        }

        // Reads one SMTP reply, all its lines, up to the one with a space after the code.
        static string ReadReply(StreamReader reader)
        {
            var line = reader.ReadLine();
            var reply = line;
            // In a multi-line SMTP reply, every line but the last has '-' right after the
            // three-digit code. For example, "250-AUTH PLAIN LOGIN" continues and "250 OK" ends
            // the reply.
            while (line[3] == '-')
            {
                line = reader.ReadLine();
                reply += "\n" + line;
            }
            return reply;
        }

        // Speaks to the processor as EBO does, and gives the reply after the end of the data.
        static string SendAsEbo(int port, string to, string subject, string body)
        {
            // With the timeout, a processor that never answers fails the read after 5 s instead of
            // hanging the test.
            var client = new TcpClient { ReceiveTimeout = 5000 };
            // The processor binds its port on its own thread, so connecting is retried 100 ms
            // apart. Attempts with tries 0 to 49 are caught, and a failure at tries 50 is no
            // longer filtered and ends the test.
            for (var tries = 0; !client.Connected; tries++)
            {
                try { client.Connect(IPAddress.Loopback, port); }
                catch (SocketException) when (tries < 50) { Thread.Sleep(100); }
            }
            using (client)
            {
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true };
                Assert.StartsWith("220", reader.ReadLine());
                writer.WriteLine("EHLO ebo");
                // AUTH is advertised on a continuation line, and only one of the EHLO reply's
                // lines needs to carry it.
                Assert.Contains("250-AUTH PLAIN LOGIN", ReadReply(reader));
                writer.WriteLine("MAIL FROM:<ebo@example.com>");
                Assert.StartsWith("250", ReadReply(reader));
                writer.WriteLine("RCPT TO:<jane@example.com>");
                Assert.StartsWith("250", ReadReply(reader));
                writer.WriteLine("DATA");
                Assert.StartsWith("354", reader.ReadLine());
                writer.WriteLine("Date: " + DateTime.Now.ToString("R"));
                writer.WriteLine("From: ebo@example.com");
                writer.WriteLine("To: " + to);
                // A null subject leaves out the Subject header; a null body leaves only the blank
                // line after the headers.
                if (subject != null) writer.WriteLine("Subject: " + subject);
                writer.WriteLine();
                if (body != null) writer.WriteLine(body);
                // A line holding only "." ends the DATA section. The reply to it is the
                // processor's verdict on the whole message.
                writer.WriteLine(".");
                var reply = reader.ReadLine();
                writer.WriteLine("QUIT");
                // The reply to the end of data was read before QUIT, so the 221 here only confirms
                // a clean close.
                Assert.StartsWith("221", reader.ReadLine());
                return reply;
            }
        }

        [Fact]
        public void StandaloneTextsEveryBracketedNumber()
        {
            var gateway = new SmsGateway(0, "admin", "secret").Start();
            var (port, cancel) = StartProcessor("SmtpServerProcessStandalone", gateway, "secret");

            // Each address carries its own number, and the +44 number arrives as 07700900456. The
            // SMS text is the mail body, not the subject.
            Assert.StartsWith("250", SendAsEbo(port, "(07700900123)jane@example.com, (+447700900456)bob@example.com", "Alarm", Body));
            Assert.Equal(new[] { ("07700900123", Body), ("07700900456", Body) }, gateway.Sent);

            Assert.StartsWith("250", SendAsEbo(port, "(07700900123)jane@example.com", null, null));
            // A mail with no subject and no body is still accepted with 250, but no SMS is sent,
            // so the count stays at 2.
            Assert.Equal(2, gateway.Sent.Count);

            Assert.True(cancel());
        }

        [Fact]
        public void StandaloneAnswers450WhenTheGatewayRefuses()
        {
            var gateway = new SmsGateway(0, "admin", "secret").Start();
            // The processor gets a password the gateway rejects. Its reply to the end of data is
            // then a 450 transient failure, and no SMS is recorded.
            var (port, _) = StartProcessor("SmtpServerProcessStandalone", gateway, "wrong");

            Assert.StartsWith("450", SendAsEbo(port, "(07700900123)jane@example.com", "Alarm", Body));
            Assert.Empty(gateway.Sent);
        }

        [Fact]
        public void PassThroughTextsAndForwardsAsTheSubjectSays()
        {
            var gateway = new SmsGateway(0, "admin", "secret").Start();
            var smtpPort = FreePort();
            // The using declaration stops the fake remote server when the test ends.
            using var smtp = SimpleSmtpServer.Start(smtpPort);
            var (port, cancel) = StartProcessor("SmtpServerProcessPassThrough", gateway, "secret",
                "RemoteSmtpServerAddress=127.0.0.1", "RemoteSmtpPort=" + smtpPort);
            // Only jane has a number, so one SMS is expected, while both addresses get the
            // forwarded mail.
            var to = "(07700900123)jane@example.com, bob@example.com";

            Assert.StartsWith("250", SendAsEbo(port, to, "Alarm", Body));
            Assert.Equal(("07700900123", Body), Assert.Single(gateway.Sent));
            var mail = Assert.Single(smtp.ReceivedEmail);
            Assert.Equal("ebo@example.com", mail.FromAddress.Address);
            // The forwarded recipients are the bare addresses, with the bracketed numbers removed.
            Assert.Equal(new[] { "jane@example.com", "bob@example.com" }, mail.ToAddresses.Select(a => a.Address));
            Assert.Equal("Alarm", mail.Headers["Subject"]);
            // Trim drops the line ending that follows the body in the received data.
            Assert.Equal(Body, mail.MessageParts[0].BodyData.Trim());

            // "(SMS-ONLY)" in the subject sends the SMS (count 2) but does not forward; the mail
            // count stays at 1.
            Assert.StartsWith("250", SendAsEbo(port, to, "Alarm (SMS-ONLY)", Body));
            Assert.Equal(2, gateway.Sent.Count);
            Assert.Equal(1, smtp.ReceivedEmailCount);

            // "(EMAIL-ONLY)" forwards the mail (count 2) without texting; the SMS count stays at
            // 2.
            Assert.StartsWith("250", SendAsEbo(port, to, "Alarm (EMAIL-ONLY)", Body));
            Assert.Equal(2, gateway.Sent.Count);
            Assert.Equal(2, smtp.ReceivedEmailCount);

            // With no subject at all, the mail is both texted and forwarded.
            Assert.StartsWith("250", SendAsEbo(port, to, null, Body));
            Assert.Equal(3, gateway.Sent.Count);
            Assert.Equal(3, smtp.ReceivedEmailCount);

            Assert.True(cancel());
        }
    }
}
