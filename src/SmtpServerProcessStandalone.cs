/*
 * A long-running processor like the passthrough one, but it serves each local SMTP connection with
 * an SMTPServer whose passthrough is false. Nothing is relayed, and each DATA body goes out by SMS
 * to the numbers in the To: header. Unlike the passthrough processor, an exception while accepting
 * or creating a session is not caught in the loop, so it ends Execute_Subclass.
 */
using System;
using System.Collections.Generic;
using Mongoose.Process;
using System.ComponentModel.DataAnnotations;
using Mongoose.Common.Attributes;
using Ews.Common;
using Mongoose.Common;
using System.ComponentModel;
using System.Net.Sockets;
using System.Net;
using SxL.Common;
using System.Threading;

namespace BRARETIA.SmtpSmsProcessor
{
    public class SmtpServerProcessStandalone : Processor, ILongRunningProcess
    {
        [Required]
        [DefaultValue("127.0.0.1")]
        [Tooltip("The IP address that EBO will send Emails to")]
        public string LocalSmtpIpAddress { get; set; }


        [Required]
        [DefaultValue(25)]
        [Tooltip("The Port number EBO will connect to. Usually 25")]
        public int LocalSmtpPort { get; set; }

        [Required]
        [DefaultValue("192.168.0.234")]
        [Tooltip("IP address of Teltonika device")]
        public string SmsGatewayAddress { get; set; }

        [Required]
        [DefaultValue("admin")]
        [MinLength(1)]
        [Tooltip("Enter the user name credential for which the connector will use to connect with the SMS Gateway")]
        public string SmsGatewayUserName { get; set; }

        [Required]
        [DefaultValue("YOUR_PASSWORD")]
        [MinLength(1)]
        [EncryptedString]
        [Tooltip("Enter the password credential for which the connector will use to connect with the SMS Gateway")]
        public string SmsGatewayPassword { get; set; }




        protected override IEnumerable<Prompt> Execute_Subclass()
        {

            // IPAddress.Parse needs an IP literal; a host name throws before the bind.
            TcpListener tcpListener = new TcpListener(IPAddress.Parse(LocalSmtpIpAddress), LocalSmtpPort);

            try
            {
                tcpListener.Start();
            }
            catch (Exception e)
            {
                Logger.LogError(LogCategory.Processor, "BRARETIA-SMS - Couldn't bind to SMTP port, check not in use" + e.Message);
                throw;
            }

            // The loop checks for cancellation at least every 100 ms, because it sleeps instead of
            // blocking when no connection is waiting.
            while (!IsCancellationRequested)
            {
                if (!tcpListener.Pending())
                {
                    Thread.Sleep(100);
                    continue;
                }
                var accept = tcpListener.AcceptTcpClient();
                // Passthrough is false, so the relay port, credentials, host and both subject
                // markers passed here are never read by SMTPServer.
                var server = new SMTPServer(accept, false, SmsGatewayAddress, SmsGatewayUserName, SmsGatewayPassword, 0, "", "", "", "Thisshouldneverbeinsibject", LocalSmtpIpAddress, "");
                Thread t = new Thread(new ThreadStart(server.Run));
                // Each session runs on its own thread, so the listener can go back to polling at
                // once.
                t.Start();
                
            }

            tcpListener.Stop();
            // Returns an empty prompt list after the listener has stopped.
            return new List<Prompt>();
        }
    }
}
