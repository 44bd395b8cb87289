/*
 * Every Debug or Error call opens the file and appends one line with the local time in yyyy-MM-dd
 * HH:mm:ss form, the level and the message. It then closes the file again, so no handle is held
 * between calls.
 */
using System;
using System.IO;

namespace Lordalix.Logging
{
    // Appends timestamped lines to the file named by -Debug; writes nothing without it.
    public class Logger
    {
        readonly string path;

        public Logger(string path)
        {
            this.path = path;
        }

        public void Debug(string message)
        {
            write("DEBUG", message);
        }

        public void Error(string message)
        {
            write("ERROR", message);
        }

        void write(string level, string message)
        {
            if (!string.IsNullOrEmpty(path))
            {
                File.AppendAllText(path, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, level, message, Environment.NewLine));
            }
        }
    }
}
