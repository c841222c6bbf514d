/*
 * A mutable holder for one email parsed from an SMTP DATA section: the raw header values after
 * their labels, the body, and the mobile numbers taken from the receivers. The constructor creates
 * both lists so callers can add to them without null checks.
 */
using System;
using System.Collections.Generic;

namespace BRARETIA.SmtpSmsProcessor.Objects
{
    public class Email
    {
        public List<string> receivers { get; set; }

        public String Sender { get; set; }
        public string subject { get; set; }
        public string body { get; set; }        
        public string timeStamp { get; set; }
        public string contentType { get; set; }
        public string contentEndcoding { get; set; }
        public List<string> mobileNumbers { get; set; }

        public string contentDisposition { get; set; }

        public string mimeVersion { get; set; }

        public Email()
        {
            receivers = new List<string>();
            mobileNumbers = new List<string>();

        }
    }
}
