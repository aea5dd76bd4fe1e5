// Stand-in for SharpDevelop's ICSharpCode.Core.LoggingService: each message is a line on standard error.
using System;

namespace ICSharpCode.Core
{
    public static class LoggingService
    {
        public static void Info(object message)
        {
            Console.Error.WriteLine("INFO " + message);
        }

        public static void Error(object message)
        {
            Console.Error.WriteLine("ERROR " + message);
        }

        public static void Error(object message, Exception exception)
        {
            Console.Error.WriteLine("ERROR " + message + " " + exception);
        }
    }
}
