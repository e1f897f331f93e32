using System;

namespace AlbeRo.Logger
{
    /// <summary>
    /// A named logger writing one line a message to the console: errors and warnings to standard
    /// error, info and debug to standard output.
    /// </summary>
    public class FENBENOLogger
    {
        public string Name { get; }

        public FENBENOLogger(string name)
        {
            Name = name;
        }

        public void Error(string format, params object[] args) => Write(Console.Error, "ERROR", format, args);

        public void Warn(string format, params object[] args) => Write(Console.Error, "WARN", format, args);

        public void Info(string format, params object[] args) => Write(Console.Out, "INFO", format, args);

        public void Debug(string format, params object[] args) => Write(Console.Out, "DEBUG", format, args);

        public void ErrorException(string message, Exception exception) => Write(Console.Error, "ERROR", "{0}: {1}", new object[] { message, exception });

        private void Write(System.IO.TextWriter writer, string level, string format, object[] args)
        {
            string text = args == null || args.Length == 0 ? format : string.Format(format, args);
            writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {Name}: {text}");
        }
    }
}
