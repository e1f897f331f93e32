using System;
using System.Text;

namespace DalreNix
{
    /// <summary>
    /// Console logger of the DalreNix tools. Show always writes to standard output; the log levels
    /// write to standard error.
    /// </summary>
    public static class HpaLogger
    {
        public enum ErrorLevel
        {
            ALWAYS,
            Debug
        }

        public static void Debug(string message) => Write("DEBUG", message);

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void Error(string message) => Write("ERROR", message);

        public static void Show(string message) => Console.Out.WriteLine(message);

        /// <summary>
        /// Logs the error, and when exit is true ends the process with a failure code.
        /// </summary>
        public static void ErrorExit(string message, bool exit)
        {
            Error(message);
            if (exit)
            {
                Close();
                Environment.Exit(1);
            }
        }

        public static void Close()
        {
            Console.Out.Flush();
            Console.Error.Flush();
        }

        public static void DumpBytes(ErrorLevel level, byte[] bytes) => DumpBytes(level, bytes, -1);

        /// <summary>
        /// Hex dump of the first length bytes (-1: all), 16 to a line with their offset.
        /// </summary>
        public static void DumpBytes(ErrorLevel level, byte[] bytes, int length)
        {
            if (bytes == null)
            {
                Write(level, "(null)");
                return;
            }
            int count = length < 0 || length > bytes.Length ? bytes.Length : length;
            for (int offset = 0; offset < count; offset += 16)
            {
                var line = new StringBuilder($"{offset:X4}:");
                for (int i = offset; i < offset + 16 && i < count; i++)
                {
                    line.AppendFormat(" {0:X2}", bytes[i]);
                }
                Write(level, line.ToString());
            }
        }

        private static void Write(ErrorLevel level, string text)
        {
            if (level == ErrorLevel.ALWAYS)
                Show(text);
            else
                Debug(text);
        }

        private static void Write(string level, string message) => Console.Error.WriteLine($"{level}: {message}");
    }
}
