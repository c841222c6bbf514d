/*
 * Holds one SMS read from the gateway, with each field kept as raw text after its line label. All
 * fields are null when nothing was read.
 */
using System;

namespace BRARETIA.SmtpSmsProcessor.Objects
{
    public class TextMessage
    {
        public String Index { get; set; }

        public String Date { get; set; }

        public String Sender { get; set; }

        public String Text { get; set; }

        public String Status { get; set; }


    }
}
