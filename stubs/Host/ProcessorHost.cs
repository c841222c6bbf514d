// Stand-in for the host's part of starting a processor: it creates the processor class, applies the
// settings' [DefaultValue]s, then the values its user set, and runs it through the SDK's Execute,
// which checks the settings first.
// Start: Host SmtpServerProcessStandalone|SmtpServerProcessPassThrough [Name=Value ...]
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using BRARETIA.SmtpSmsProcessor;
using Mongoose.Process;

namespace HostStandIn
{
    public static class ProcessorHost
    {
        public static Processor Create(string className, IEnumerable<string> settings)
        {
            var type = typeof(HelpMethods).Assembly.GetType("BRARETIA.SmtpSmsProcessor." + className, true);
            var processor = (Processor)Activator.CreateInstance(type);
            foreach (var property in type.GetProperties())
            {
                var defaultValue = property.GetCustomAttribute<DefaultValueAttribute>();
                if (defaultValue != null)
                {
                    property.SetValue(processor, defaultValue.Value);
                }
            }
            foreach (var setting in settings.Select(s => s.Split('=', 2)))
            {
                var property = type.GetProperty(setting[0]) ?? throw new ArgumentException("No setting named " + setting[0]);
                property.SetValue(processor, Convert.ChangeType(setting[1], property.PropertyType));
            }
            return processor;
        }

        static int Main(string[] args)
        {
            try
            {
                Create(args[0], args.Skip(1)).Execute();
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("The host refused to run the processor: " + e.Message);
                return 1;
            }
        }
    }
}
