using System.Linq;
using Ews.Common;
using Mongoose.Process.Ews;
using SmsGatewayStandIn;
using Xunit;

namespace BRARETIA.SmtpSmsProcessor.Tests
{
    public class HelpMethodsTests
    {
        [Fact]
        public void ReadEwsAlarmsActiveKeepsActiveAndResetAlarms()
        {
            // Each of the four states appears once, so the result shows exactly which states are
            // kept.
            var alarms = new[] { EwsAlarmStateEnum.Active, EwsAlarmStateEnum.Normal, EwsAlarmStateEnum.Reset, EwsAlarmStateEnum.Acknowledged }
                .Select(state => new AlarmResultItem { State = state }).ToList();

            var active = HelpMethods.ReadEwsAlarmsActive(new AlarmItemReader(alarms));

            // AlarmResultItem has no Equals of its own, so the same objects must come back, in
            // input order: the Active item, then the Reset item.
            Assert.Equal(new[] { alarms[0], alarms[2] }, active);
        }

        [Fact]
        public void GetNextCharsCutsTextIntoPiecesWithTheRestLast()
        {
            Assert.Equal(new[] { "abc", "def", "g" }, HelpMethods.GetNextChars("abcdefg", 3));
            // A length that is an exact multiple of the piece size gives no trailing empty piece.
            Assert.Equal(new[] { "abc", "def" }, HelpMethods.GetNextChars("abcdef", 3));
        }

        [Fact]
        public void ReadMessagesReturnsTheFirstMessageAndDeletesItFromTheGateway()
        {
            var gateway = new SmsGateway(0, "admin", "secret").Start();
            // The port is read after Start, when the listener holds the port the OS chose.
            var address = "127.0.0.1:" + gateway.Port;
            // An empty inbox gives a message whose Index is null rather than an exception.
            Assert.Null(HelpMethods.ReadMessages(address, "admin", "secret").Index);

            gateway.Receive("+447700900123", "Boiler 2 reset, pressure low");
            gateway.Receive("07700900999", "Second");
            var first = gateway.Inbox[0];

            var message = HelpMethods.ReadMessages(address, "admin", "secret");

            Assert.Equal(first.Index.ToString(), message.Index);
            Assert.Equal(first.Date, message.Date);
            // The gateway stored "+447700900123", and it comes back as "07700900123", with the
            // leading +44 replaced by 0.
            Assert.Equal("07700900123", message.Sender);
            Assert.Equal("Boiler 2 reset, pressure low", message.Text);
            Assert.Equal("unread", message.Status);
            // Only the first listed message is returned and deleted; "Second" stays in the inbox.
            Assert.Equal("Second", Assert.Single(gateway.Inbox).Text);
        }

        [Fact]
        public void SendMessageIsTrueOnlyWhenTheGatewayTookTheMessage()
        {
            var gateway = new SmsGateway(0, "admin", "secret").Start();
            var address = "127.0.0.1:" + gateway.Port;

            Assert.True(HelpMethods.SendMessage(address, "admin", "secret", "Fire alarm & smoke, floor 2", "+447700900123"));
            Assert.Equal(("07700900123", "Fire alarm & smoke, floor 2"), Assert.Single(gateway.Sent));

            Assert.False(HelpMethods.SendMessage(address, "admin", "wrong", "Fire alarm", "07700900123"));
            Assert.Single(gateway.Sent);
        }
    }
}
