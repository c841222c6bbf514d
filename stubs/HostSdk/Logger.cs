// Stand-in for the host's SDK: the host's log, written to the console with each line's level.
using System;
using Mongoose.Common;

namespace Mongoose.Common
{
    public enum LogCategory
    {
        Processor
    }
}

namespace SxL.Common
{
    public static class Logger
    {
        public static void LogDebug(LogCategory category, string message)
        {
            Write("DEBUG", category, message);
        }

        public static void LogInfo(LogCategory category, string message)
        {
            Write("INFO", category, message);
        }

        public static void LogError(LogCategory category, string message)
        {
            Write("ERROR", category, message);
        }

        public static void LogError(LogCategory category, string message, Exception exception)
        {
            Write("ERROR", category, message + " " + exception);
        }

        static void Write(string level, LogCategory category, string message)
        {
            Console.WriteLine(level + " [" + category + "] " + message);
        }
    }
}
