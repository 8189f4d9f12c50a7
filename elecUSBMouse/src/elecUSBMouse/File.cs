using System.Collections.Generic;
using System.Text;

namespace elecUSBMouse
{
    /// <summary>
    /// System.IO.File for this namespace, with the appends taken one at a time: the bridge logs
    /// from its reader, timer and host threads into one file, and two appends at once throw a
    /// sharing violation into whichever thread came second. An append runs in a finally block,
    /// where the Thread.Abort that releaseAIUSB sends a reader waits for it, so an aborted reader
    /// never leaves the file open.
    /// </summary>
    static class File
    {
        static readonly object gate = new object();

        public static void AppendAllText(string path, string contents)
        {
            try
            {
            }
            finally
            {
                lock (gate)
                {
                    System.IO.File.AppendAllText(path, contents);
                }
            }
        }

        public static bool Exists(string path)
        {
            return System.IO.File.Exists(path);
        }

        public static void Delete(string path)
        {
            System.IO.File.Delete(path);
        }

        public static string ReadAllText(string path)
        {
            return System.IO.File.ReadAllText(path);
        }

        public static string[] ReadAllLines(string path, Encoding encoding)
        {
            return System.IO.File.ReadAllLines(path, encoding);
        }

        public static void WriteAllLines(string path, IEnumerable<string> contents, Encoding encoding)
        {
            System.IO.File.WriteAllLines(path, contents, encoding);
        }
    }
}
