using System;
using System.IO;

namespace Garroro
{
    /// <summary>
    ///     Writes notes and errors to a text writer and counts the errors, which DHex returns as its
    ///     exit code.
    /// </summary>
    public class Logger
    {
        /// <summary>
        ///     How much is written; DHex asks for every message.
        /// </summary>
        public enum Verbosity
        {
            All,
        }

        private readonly TextWriter writer;
        private readonly bool useColor;

        public int ErrorCount { get; private set; }

        public Logger(TextWriter writer, Verbosity verbosity, bool useColor)
        {
            this.writer = writer;
            this.useColor = useColor;
        }

        public void Note(string message)
        {
            writer.WriteLine(message);
        }

        public void Error(string message)
        {
            ErrorCount++;
            // The console colours only what goes to a terminal; redirected output stays plain text.
            if (useColor)
            {
                Console.ForegroundColor = ConsoleColor.Red;
            }
            writer.WriteLine("Error: " + message);
            if (useColor)
            {
                Console.ResetColor();
            }
        }
    }
}
