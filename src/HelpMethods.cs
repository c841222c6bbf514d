/*
 * Static helpers that call an SMS gateway's HTTP CGI endpoints, relay an Email to an SMTP server,
 * and filter alarm lists. MakeHttpRequest is the single HTTP path: ReadMessages, DeleteMessage and
 * SendMessage build query-string URLs and pass them to it. ReadMessages deletes the message it
 * parsed, so each call consumes one message on the device. SendEmail adds only the receivers that
 * IsValidEmail accepts, with angle brackets stripped.
 */
using SxL.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Ews.Common;
using System.Net;
using System.IO;
using Mongoose.Process;
using Mongoose.Common.Attributes;
using Mongoose.Process.Ews;
using Mongoose.Common;
using System.Threading;
using BRARETIA.SmtpSmsProcessor.Objects;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace BRARETIA.SmtpSmsProcessor
{
    public class HelpMethods
    {
        /// <summary>
        /// Sends a GET and returns the whole response body, or null on any exception such as a
        /// timeout, a refused connection or a non-success status raised by GetResponse. Callers
        /// must allow for null: ReadMessages turns it into "", and in SendMessage it makes ToLower
        /// throw, which that method's catch turns into false.
        /// </summary>
        public static string MakeHttpRequest(string url)
        {
            // ServicePointManager.SecurityProtocol is process-wide, so this also sets the protocol
            // for every later connection in the process, not only this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.ServerCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
            {
                return true;
            };
            httpWebRequest.Method = "Get";
            // With KeepAlive off, the connection closes after each call instead of being reused
            // for the next CGI request.
            httpWebRequest.KeepAlive = false;
            // The timeout is in milliseconds, so GetResponse gives up after 20 seconds and the
            // catch returns null.
            httpWebRequest.Timeout = 20000;

            try
            {
                // GetResponse throws a WebException for error status codes, so an error page body
                // is never returned and the call ends in the catch.
                var httpResponse = httpWebRequest.GetResponse();
                string result = "";
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                }

                Console.WriteLine(result);
                Logger.LogDebug(LogCategory.Processor, "BRARETIA-SMS - Response from modem: " + result);
                return result;

            }
            catch (Exception ex)
            {
                Logger.LogError(LogCategory.Processor, "Teltonika, Error when making HTTP call to SMS Device: " + ex.Message);
                Console.WriteLine(ex);
                // Null is the only failure signal; the exception itself is only logged and
                // printed.
                return null;
            }

        }


        /// <summary>
        /// Parses the gateway's list output as a single message, taking only the first five lines
        /// in a fixed order (Index, Date, Sender, Text, Status). If the request fails, the body is
        /// empty, or it has fewer than five lines, it returns a TextMessage whose properties are
        /// all null and deletes nothing.
        /// </summary>
        public static TextMessage ReadMessages(string deviceIp, string username, string password)
        {
            //CGI Auth Docs
            //http://[device_ip]/cgi-bin/sms_list?username=[user_name]&password=[user_password][&outputformat=[output_format]]   
            var url = "http://" + deviceIp + "/cgi-bin/sms_list?username=" + username + "&password=" + password;
            string response = MakeHttpRequest(url);
            // Mapping null to "" lets the single empty check below cover both a failed request and
            // an empty reply.
            response = response ?? "";

            TextMessage returnmessage = new TextMessage();

            if (response == "")
            {
                return returnmessage;
            }

            Logger.LogDebug(LogCategory.Processor, "Teltonika, Response from SMS Device when reading message was: " + response);

            // Splitting only on '\n' means a "\r\n" reply leaves a trailing '\r' on each field.
            string[] text = response.Split('\n');
            if (text.Length < 5)
            {
                return returnmessage;
            }
            // Replace strips the label wherever it occurs in the line. For example "Index: 3"
            // gives "3", and a line without the label is kept whole.
            returnmessage.Index = text[0].Replace("Index: ", "");
            returnmessage.Date = text[1].Replace("Date: ", "");
            returnmessage.Sender = text[2].Replace("Sender: ", "");
            returnmessage.Text = text[3].Replace("Text: ", "");
            returnmessage.Status = text[4].Replace("Status: ", "");

            //Need to Check if starts with +44 and change to 0
            if (returnmessage.Sender.Contains("+44"))
            {
                // Every "+44" in the sender is replaced, not only a leading one. For example
                // "+447700900123" becomes "07700900123".
                returnmessage.Sender = returnmessage.Sender.Replace("+44", "0");
            }

            // The message is deleted by its index before it is returned, whatever the caller then
            // does with it. The delete reply is only logged.
            DeleteMessage(deviceIp, username, password, returnmessage.Index);
            return returnmessage;
        }
        /// <summary>
        /// Asks the gateway to delete the message whose index is passed as the "number" parameter,
        /// and returns the raw reply, or null if the request failed.
        /// </summary>
        public static String DeleteMessage(string deviceIp, string username, string password, string id)
        {
            var url = "http://" + deviceIp + "/cgi-bin/sms_delete?username=" + username + "&password=" + password + "&number=" + id;
            var response = MakeHttpRequest(url);
            Logger.LogDebug(LogCategory.Processor, "Teltonika, Response from SMS Device when Deleting message was: " + response);
            return response;
        }

        /// <summary>
        /// Reads all alarms once and keeps only those in the Active or Reset state; alarms in any
        /// other state are dropped.
        /// </summary>
        public static List<AlarmResultItem> ReadEwsAlarmsActive(AlarmItemReader alarmItemReader)
        {
            bool IsNotIgnored(AlarmResultItem alarm)
            {
                return alarm.State == EwsAlarmStateEnum.Active || alarm.State == EwsAlarmStateEnum.Reset;
            }
            return alarmItemReader.ReadData().DataRead.ToList().Where(alarm => IsNotIgnored(alarm)).ToList();

        }

        /// <summary>
        /// Sends one SMS and returns true only when the gateway's reply contains "ok" in any letter
        /// case. The number goes through the same "+44" to "0" rewrite as ReadMessages: the check
        /// looks only at the start, but Replace rewrites every occurrence. The message is
        /// URL-escaped, and a null message is sent as empty text.
        /// </summary>
        public static bool SendMessage(string deviceIp, string username, string password, string message, string contactNumber)
        {

            if (contactNumber.StartsWith("+44"))
            {
                contactNumber = contactNumber.Replace("+44", "0");
            }
            bool wasSmsSent = false;
            var url = "https://" + deviceIp + "/cgi-bin/sms_send?username=" + username + "&password=" + password + "&number=" + contactNumber + "&text=" + Uri.EscapeDataString(message ?? "");

            // The password is masked in the log by replacing the exact "&password=" + password
            // segment with asterisks.
            Logger.LogDebug(LogCategory.Processor, "BRARETIA-SMS - Http Message to Teltonika Router:" + url.Replace("&password=" + password, "&password=****"));

            try
            {
                // The match is a case-insensitive substring test on the whole reply. A null reply
                // throws a NullReferenceException here, which the catch reports as false.
                if (MakeHttpRequest(url).ToLower().Contains("ok"))
                {
                    wasSmsSent = true;
                    Logger.LogInfo(LogCategory.Processor, "BRARETIA-SMS - SMS sent via modem");
                }
            }
            catch (Exception e)
            {
                Logger.LogError(LogCategory.Processor, "BRARETIA-SMS - Error when making http call to SMS gateway " + e.Message);
                return false;
            }


            if (wasSmsSent)
            {
                return true;
            }
            else
            { 

                return false;
            }
            
        }

        //Break Text Message into chunks for text message
        public static IEnumerable<string> GetNextChars(String str, int iterateCount)
        {
            // Cuts str into consecutive pieces of iterateCount characters, and the last piece
            // holds the remainder. For example "abcdefg" with 3 gives "abc", "def", "g". An empty
            // string gives an empty list, and iterateCount must be positive.
            List<string> splittedString = new List<string>();

            for (int i = 0; i < str.Length; i += iterateCount)
            {

                // Checking that after next substring there 
                if ((str.Length - i) >= iterateCount)
                    splittedString.Add(str.Substring(i, iterateCount));
                else
                    splittedString.Add(str.Substring(i, str.Length - i));
            }
            return splittedString;
        }

        /// <summary>
        /// Relays an Email to the SMTP host at address:port with the given credentials. It returns
        /// false after logging any exception: a Sender that MailAddress cannot parse, no receiver
        /// passing IsValidEmail (SmtpClient.Send throws when there are no recipients), or a send
        /// failure.
        /// </summary>
        public static bool SendEmail(Email outboundEmail, int port, string user, string pass, string address)
        { 
            try
            {

                Logger.LogDebug(LogCategory.Processor, "BRARETIA-SMS - Email Sender:" + outboundEmail.Sender);
                Logger.LogDebug(LogCategory.Processor, "BRARETIA-SMS - Email Host:" + address);
                Logger.LogDebug(LogCategory.Processor, "BRARETIA-SMS - Email Subject:" + outboundEmail.subject);
                Logger.LogDebug(LogCategory.Processor,"BRARETIA-SMS - Email Body:" + outboundEmail.body);


                using MailMessage mail = new MailMessage();
                MailAddress ownEmail = new MailAddress(outboundEmail.Sender);
                mail.From = ownEmail;


                foreach (string s in outboundEmail.receivers)
                {

                    if (IsValidEmail(s))
                    {
                        // Only angle brackets are removed here, so a parenthesised prefix that
                        // IsValidEmail skipped during validation is still part of the added
                        // address string.
                        string trimmedEmail = s.Replace("<", "");
                        trimmedEmail = trimmedEmail.Replace(">", "");
                        mail.To.Add(trimmedEmail);
                    }

                }




                using SmtpClient client = new SmtpClient();
                client.Port = port;
                client.Credentials = new System.Net.NetworkCredential(user, pass);
                client.DeliveryMethod = SmtpDeliveryMethod.Network;

                client.Host = address;
                mail.Subject = outboundEmail.subject;
                mail.Body = outboundEmail.body;
                // Send blocks until the server accepts the message or throws, and a throw lands in
                // the catch.
                client.Send(mail);
                
            }
            catch (Exception ex)
            {
                Logger.LogError(LogCategory.Processor, "BRARETIA-SMS - Exception caught in CreateMessage(): " + ex);
                return false;
            }

            Logger.LogInfo(LogCategory.Processor, "BRARETIA-SMS - Email forwarded to SMTP Server");

            return true;
        }

        public static bool IsValidEmail(string email)
        {
            try
            {
                if (email.Contains("(") && email.Contains(")"))
                {
                    var idx = email.IndexOf(")");
                    email = email.Substring(idx + 1);
                }

                email = email.Replace(">", "");
                email = email.Replace("<", "");

                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email.Trim();
            }
            catch
            {
                return false;
            }
        }



    }




}
