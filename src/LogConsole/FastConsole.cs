using System;

namespace LogConsole
{
    /// <summary>
    /// Console output used by the program and the logger.
    /// </summary>
    public static class FastConsole
    {
        public static ConsoleColor ForegroundColor
        {
            get { return Console.ForegroundColor; }
            set { Console.ForegroundColor = value; }
        }

        public static void Write(string text)
        {
            Console.Write(text);
        }

        public static void WriteLine(string text)
        {
            Console.WriteLine(text);
        }

        /// <summary>
        /// Writes a text of several lines, one console line for each of its lines.
        /// </summary>
        public static void WriteMultiLine(string text)
        {
            foreach (var line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                Console.WriteLine(line);
            }
        }
    }
}
