/*
 * Serves one accepted TCP connection as a minimal SMTP responder. Run greets the client, then
 * answers each line by its first four characters; MAIL, RCPT and unknown commands are accepted
 * without checks. On DATA it parses headers and body into an Email, takes phone numbers from the
 * parenthesised parts of To: receivers, and, depending on passthrough and the subject markers,
 * relays through HelpMethods.SendEmail and/or sends the body by SMS through
 * HelpMethods.SendMessage. The constructor prepares the reader and writer that Run shares, and
 * each instance serves one client.
 */
using SxL.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using BRARETIA.SmtpSmsProcessor.Objects;
using Mongoose.Common;

namespace BRARETIA.SmtpSmsProcessor
{
    public class SMTPServer
    {
        TcpClient client;
        NetworkStream stream;
        StreamReader reader;
        StreamWriter writer;
        
        /// <summary>
        /// The gateway address and credentials handed unchanged to HelpMethods.SendMessage.
        /// </summary>
        string SmsAddress;
        string SmsUser;
        string SmsPass;

        /// <summary>
        /// The relay settings handed to HelpMethods.SendEmail; they are read only when passthrough
        /// is true.
        /// </summary>
        int SmtpPort;
        string SmtpUser;
        string SmtpPass;
        string SmtpEndPoint;
        /// <summary>
        /// Used only as the text echoed in the EHLO greeting.
        /// </summary>
        string LocalSmtpEndpoint;

        /// <summary>
        /// Subject substrings that choose SMS-only or email-only delivery. The SMS-only marker is
        /// read only when passthrough is true, and the email-only marker only has an effect then.
        /// </summary>
        string SmsOnlyString;
        string EmailOnlyString;

        /// <summary>
        /// When false, nothing is relayed, the subject markers are ignored, and every DATA body
        /// goes out by SMS.
        /// </summary>
        bool passthrough;

       

        public SMTPServer(TcpClient client, bool passthrough, string smsAddress, string smsUser, string smsPass, int smtpPort, string smtpUser, string smtpPass, string smtpEndPoint, string smsOnlyText, string localSmtp, string emailOnlyText)
        {   
            this.client = client;            
            // The timeout is in milliseconds, so a ReadLine that waits more than 20 seconds
            // throws, which ends Run through its catch.
            this.client.ReceiveTimeout = 20000;
            SmsAddress = smsAddress;
            this.passthrough = passthrough;
            SmsUser = smsUser;
            SmsPass = smsPass;
            SmtpPort = smtpPort;
            SmtpUser = smtpUser;
            SmtpPass = smtpPass;
            SmtpEndPoint = smtpEndPoint;
            SmsOnlyString = smsOnlyText;
            EmailOnlyString = emailOnlyText;
            LocalSmtpEndpoint = localSmtp;

            

            stream = client.GetStream();
            reader = new StreamReader(stream);
            writer = new StreamWriter(stream);
            // SMTP replies must end in CRLF. AutoFlush pushes each reply out at once; without it,
            // replies would sit in the buffer while the client waits for them.
            writer.NewLine = "\r\n";
            writer.AutoFlush = true;


        }

        public void Run()
        {
            try
            {

                // The session begins with a 220 greeting, before any client input is read.
                writer.WriteLine("220 localhost -- Fake proxy server");

                // The loop ends when the client closes the stream (ReadLine returns null), on
                // QUIT, or on an exception.
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    Console.Error.WriteLine("Read line {0}", line);
                    Logger.LogDebug(LogCategory.Processor, "Read line: " + line);

                    // Commands are matched case-sensitively on their first four characters, so
                    // lowercase "quit" falls to the default case. A line shorter than four
                    // characters, such as an empty one, makes Substring throw and ends the session
                    // through the catch.
                    switch (line.Substring(0, 4))
                    {

                        case "DATA":

                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");

                            // This first line of the DATA section is read and discarded without
                            // being parsed, so a header sent first is lost.
                            line = reader.ReadLine();
                            // Read timestamp

                            Email outboundEmail = new Email();


                            line = reader.ReadLine();     
                            
                            // The section ends at a line holding only "." or at the end of the
                            // stream.
                            while (line != null && line != ".")
                            { 
                                

                                if (line.StartsWith("Content-Tran"))
                                {
                                    // Substring(27) skips "Content-Transfer-Encoding: " (27
                                    // characters); a shorter line that starts with "Content-Tran"
                                    // throws and ends the session.
                                    outboundEmail.contentEndcoding = line.Substring(27);
                                    

                                } else if (line.StartsWith("Date:"))
                                {
                                    // Offset 5 skips "Date:", so the leading space is kept in
                                    // timeStamp.
                                    outboundEmail.timeStamp = line.Substring(5);
                                    

                                } else if (line.StartsWith("From:"))
                                { 
                                    // Offset 6 skips "From: "; the rest, display name included,
                                    // becomes Sender.
                                    outboundEmail.Sender = line.Substring(6);
                                    

                                } else if (line.StartsWith("Subject:"))
                                { 
                                    // Offset 9 skips "Subject: ". A later Subject line overwrites
                                    // an earlier one.
                                    outboundEmail.subject = line.Substring(9);
                                    

                                } else if (line.StartsWith("To:"))                                
                                {
                                    // Offset 4 skips "To: ". Entries are split on commas and keep
                                    // their surrounding spaces, which IsValidEmail later trims.
                                    string tempReceivers = line.Substring(4);
                                    if (tempReceivers != "")
                                    {
                                        
                                        var contactNumbers = tempReceivers.Split(',');

                                        outboundEmail.receivers.AddRange(contactNumbers);

                                        
                                    }

                                } 
                                else if (line.StartsWith("\t"))
                                {
                                    // Any line starting with a tab is treated as a folded
                                    // continuation of To:, even when it follows some other header.
                                    string tempReceivers = line.Substring(1);

                                    if (tempReceivers != "")
                                    { 
                                        var contactNumbers = tempReceivers.Split(',');
                                        outboundEmail.receivers.AddRange(contactNumbers);
                                    }

                                }

                                else if (line.StartsWith("Content-Type"))
                                { 
                                    // This branch comes after the "Content-Tran" test, so it
                                    // catches Content-Type; offset 14 skips "Content-Type: ".
                                    outboundEmail.contentType = line.Substring(14);
                                    

                                } else if (line.StartsWith("Mime-Version:"))
                                {
                                    // The match is case-sensitive, so "MIME-Version:" does not
                                    // match here and is added to the body instead.
                                    outboundEmail.mimeVersion = line.Substring(14);

                                } else if (line.StartsWith("--MIME_bound"))
                                {
                                    
                                } else if (line.StartsWith("Content-Disposition:"))
                                {
                                    // Offset 21 skips "Content-Disposition: ".
                                    outboundEmail.contentDisposition = line.Substring(21);
                                    
                                } else
                                {
                                    //BOdy of Text message
                                    if (line.EndsWith("="))
                                    {                                        
                                        // A trailing "=" is treated as a quoted-printable soft
                                        // break and removed. All body lines are joined with no
                                        // separator, so line breaks vanish.
                                        outboundEmail.body += line.Remove(line.Length - 1);
                                    }
                                    else
                                    {
                                        outboundEmail.body += line;
                                    }
                                }
                              


                                line = reader.ReadLine();
                            }


                            // A message with no Subject header and an empty body is acknowledged
                            // with 250 and nothing is sent. The break leaves the switch, and the
                            // loop goes on reading commands.
                            if (outboundEmail.subject == null && string.IsNullOrEmpty(outboundEmail.body))
                            {
                                Logger.LogDebug(LogCategory.Processor, "BRARETIA-SMS - Received message that was blank: ");
                                writer.WriteLine("250 OK");
                                break;
                            }
                                

                            Logger.LogInfo(LogCategory.Processor, "BRARETIA-SMS - Received email with subject: " + outboundEmail.subject + " and message:" + outboundEmail.body);




                            foreach (string receiver in outboundEmail.receivers)
                            {
                                if (receiver.Contains("(") && receiver.Contains(")"))
                                {
                                    //Assume this is a number number
                                    var firstbracket = receiver.IndexOf("(");
                                    var secondbracket = receiver.IndexOf(")", firstbracket);

                                    outboundEmail.mobileNumbers.Add(receiver.Substring(firstbracket + 1, secondbracket - firstbracket - 1));



                                                                                                      
                                }


                            }
                            
                            //Here so send to SMS and SMTP
                            bool smtpSent = false;

                            if (passthrough)
                            {
                                // The email is relayed unless the subject has the SMS-only marker,
                                // but the email-only marker overrides that. With the default
                                // markers, "Alarm" and "Alarm (SMS-ONLY)(EMAIL-ONLY)" are relayed,
                                // and "Alarm (SMS-ONLY)" is not. The relay result does not change
                                // the reply to the client.
                                if (!(outboundEmail.subject ?? "").Contains(SmsOnlyString) || (outboundEmail.subject ?? "").Contains(EmailOnlyString))
                                {
                                    Logger.LogDebug(LogCategory.Processor, "BRARETIA-SMS - Attemting to send SMTP mail to other SMTP server");
                                    smtpSent = HelpMethods.SendEmail(outboundEmail, SmtpPort, SmtpUser, SmtpPass, SmtpEndPoint);

                                }

                            }
                            

                            // The Email constructor creates mobileNumbers, so this branch is the
                            // one taken for each parsed message.
                            if (outboundEmail.mobileNumbers != null)
                            { 

                                // SMS goes out when passthrough is off, or when it is on and the
                                // subject lacks the email-only marker.
                                if ((passthrough && !(outboundEmail.subject ?? "").Contains(EmailOnlyString)) || !passthrough)
                                {

                                    bool smssent = false;
                                    
                                    // Counts attempted sends from 1, so only the first non-empty
                                    // number's result decides the single DATA reply: 250 on
                                    // success, 450 on failure. Later results are ignored.
                                    int firstOne = 1;
                                    
                                    foreach(string mobileNumber in outboundEmail.mobileNumbers)
                                    { 
                                        
                                        if (mobileNumber != "")
                                        {                                         
                                        
                                            // Each number gets the whole body as one SMS; the
                                            // subject is not included.
                                            smssent = HelpMethods.SendMessage(SmsAddress, SmsUser, SmsPass, outboundEmail.body, mobileNumber);

                                            if (smssent && firstOne == 1)
                                            {                                                
                                                writer.WriteLine("250 OK");
                                                
                                            } else if (!smssent && firstOne == 1)
                                            {
                                                writer.WriteLine("450 FAIL");
                                            }

                                            firstOne++;
                                        }
                                    }

                                    // The counter is still 1 when no non-empty number was tried,
                                    // and this sends the one reply the client is waiting for.
                                    if (firstOne == 1)
                                    {
                                        writer.WriteLine("250 OK");
                                    }
                                }
                                else
                                {
                                    writer.WriteLine("250 OK");
                                }
                            } else
                            {
                                writer.WriteLine("250 OK");
                            }
                            break;

                        case "QUIT":
                            writer.WriteLine("221 bye");
                            // Only QUIT closes the client here. The return ends Run and so its
                            // thread.
                            client.Close();
                            return;

                        case "MAIL":
                            // Sender and recipient commands are acknowledged without looking at
                            // them; recipients come only from the To: header lines.
                            writer.WriteLine("250 2.1.0 Sender OK");
                            break;

                        case "RCPT":
                            writer.WriteLine("250 OK");
                            break;

                        case "EHLO":
                            // Each "250-" line is a continuation and the final "250 " line ends
                            // the EHLO reply. AUTH is advertised, but AUTH and its follow-up lines
                            // reach the default case and get 250.
                            writer.WriteLine("250-Hello [" + LocalSmtpEndpoint + "]");
                            writer.WriteLine("250-SEND");
                            writer.WriteLine("250-SOML");
                            writer.WriteLine("250-TURN");
                            writer.WriteLine("250-XADR");
                            writer.WriteLine("250-XSTA");
                            writer.WriteLine("250-ETRN");
                            writer.WriteLine("250-XGEN");
                            writer.WriteLine("250-AUTH PLAIN LOGIN");
                            writer.WriteLine("250 SIZE 51200000");

                            break;

                        default:
                            // Any other four-character command, HELO included, is answered with
                            // 250.
                            writer.WriteLine("250 OK");
                            break;

                    }

                }

            }
            catch (Exception ex)
            {
                // Any exception ends the session after only its message is logged.
                Logger.LogError(LogCategory.Processor, "BRARETIA-SMS - Error while trying to exchange smtp messages. " + ex.Message);

            }


        
    }

    }

    
}
