// Stand-in for the host's SDK: attributes on a processor's settings (markers only).
using System;

namespace Mongoose.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class EncryptedStringAttribute : Attribute
    {
    }
}
