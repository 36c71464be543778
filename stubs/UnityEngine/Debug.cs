// Stand-in for Unity's Debug (UnityEngine): writes to the console (warnings and errors to stderr); safe from threads.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object _lock = new object();

        static void Write(string prefix, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (_lock)
            {
                if (prefix == null) Console.Out.WriteLine(text);
                else Console.Error.WriteLine(prefix + text);
            }
        }

        public static void Log(object message) { Write(null, message); }

        public static void LogWarning(object message) { Write("Warning: ", message); }

        public static void LogError(object message) { Write("Error: ", message); }

        public static void LogException(Exception exception) { Write("Exception: ", exception); }
    }
}
