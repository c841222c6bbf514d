/*
 * A long-running processor that listens for local SMTP connections and serves each one on a new
 * thread with an SMTPServer in passthrough mode. Each message can then be relayed to a remote SMTP
 * server and/or sent as SMS, depending on the subject markers. The host supplies the properties as
 * configuration. Execute_Subclass binds the listener, polls for connections until cancellation is
 * requested, then stops listening.
 */
using System;
using System.Collections.Generic;
using Mongoose.Process;
using System.ComponentModel.DataAnnotations;
using Mongoose.Common.Attributes;
using Ews.Common;
using Mongoose.Common;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using SxL.Common;

namespace BRARETIA.SmtpSmsProcessor
{
    public class SmtpServerProcessPassThrough : Processor, ILongRunningProcess
    {
        /* SET THESE FOR LOCAL SMTP SERVER SETTINGS */        


       
        ///  Connect Settings


        [Required]
        [DefaultValue("127.0.0.1")]
        [Tooltip("The IP address that EBO will send Emails to")]
        public string LocalSmtpIpAddress { get; set; }


        /// <summary>
        /// The port the local listener binds on the address above.
        /// </summary>
        [Required]
        [DefaultValue(25)]
        [Tooltip("The Port number EBO will connect to. Usually 25")]
        public int LocalSmtpPort { get; set; }

        /// <summary>
        /// The port handed to HelpMethods.SendEmail for relayed mail.
        /// </summary>
        [Required]
        [DefaultValue(25)]
        [Tooltip("The Actual SMTP Port number Smart Connector will connect to. Usually 25")]
        public int RemoteSmtpPort { get; set; }

        /// <summary>
        /// The host name handed to SmtpClient.Host when relaying.
        /// </summary>
        [Required]
        [DefaultValue("mail.mailrelay.example")]
        [Tooltip("The Actual SMTP Server that will send the emails")]
        public string RemoteSmtpServerAddress { get; set; }

        /// <summary>
        /// Used as the user name of the relay's NetworkCredential.
        /// </summary>
        [Required]
        [DefaultValue("no-reply@mailrelay.example")]
        [Tooltip("The Actual SMTP Server username if used")]
        public string RemoteSmtpServerUser { get; set; }

        /// <summary>
        /// Used as the password of the relay's NetworkCredential.
        /// </summary>
        [Required]
        [DefaultValue("YOUR_PASSWORD")] 
        [EncryptedString]
        [Tooltip("The Actual SMTP Server password if used")]
        public string RemoteSmtpServerPassword { get; set; }

        /// <summary>
        /// The host written into the gateway CGI URLs for sending SMS.
        /// </summary>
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

        /// <summary>
        /// Set here what if statements will be used for SMS or Email only
        /// </summary>
         [Required]
        [DefaultValue("(SMS-ONLY)")]
        [Tooltip("The Text to look for in Subject line to stop emails going out")]
        public string SmsOnlyString { get; set; }

        /// <summary>
        /// A subject containing this text is not sent by SMS, and it still forces relaying even
        /// when the SMS-only marker is present.
        /// </summary>
        [Required]
        [DefaultValue("(EMAIL-ONLY)")]
        [Tooltip("The Text to look for in Subject line to stop sms going out")]
        public string EmailOnlyString { get; set; }

       



        /// <summary>
        /// IPAddress.Parse throws for text that is not an IP literal, such as a host name, before
        /// any bind is tried. A failed bind is logged and rethrown, so the process ends without
        /// serving.
        /// </summary>
        protected override IEnumerable<Prompt> Execute_Subclass()
        {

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

            // Polling Pending instead of blocking in AcceptTcpClient lets the loop check for
            // cancellation at least every 100 ms.
            while (!IsCancellationRequested)
            {
                try
                {
                    if (!tcpListener.Pending())
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    var accept = tcpListener.AcceptTcpClient();
                    // Passthrough is true, so the remote relay settings and both subject markers
                    // are in effect for this connection.
                    var server = new SMTPServer(accept, true, SmsGatewayAddress, SmsGatewayUserName, SmsGatewayPassword, RemoteSmtpPort, RemoteSmtpServerUser, RemoteSmtpServerPassword, RemoteSmtpServerAddress, SmsOnlyString, LocalSmtpIpAddress, EmailOnlyString);
                    // Each session runs on its own untracked thread, so stopping the listener does
                    // not end sessions already in progress.
                    Thread t = new Thread(new ThreadStart(server.Run));
                    t.Start();
                }
                catch (Exception e)
                {
                    // An error on one connection is logged and the loop keeps accepting others.
                    Logger.LogError(LogCategory.Processor, "BRARETIA-SMS - Error in SMTP thread", e);
                }

            }

            tcpListener.Stop();
            // The method ends with no prompts once cancellation is requested.
            return new List<Prompt>();
        }


        





    }
}
