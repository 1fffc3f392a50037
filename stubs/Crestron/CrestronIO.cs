// Stand-in for the control system's SDK (Crestron.SimplSharp.CrestronIO): the processor's file
// system. Each path is mapped under the folder that CRESTRON_ROOT names (default: the current
// folder), read when the path is mapped; backslashes become slashes.
using System;
using System.Text;

namespace Crestron.SimplSharp.CrestronIO
{
    /// <summary>
    /// Each call maps its path with Map, then runs the System.IO call of the same name on the
    /// mapped path.
    /// </summary>
    internal static class ProcessorPath
    {
        internal static string Map(string path)
        {
            string root = Environment.GetEnvironmentVariable("CRESTRON_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                root = System.IO.Directory.GetCurrentDirectory();
            }
            return System.IO.Path.Combine(root, path.Replace('\\', '/').TrimStart('/'));
        }
    }

    public static class File
    {
        public static bool Exists(string path)
        {
            return System.IO.File.Exists(ProcessorPath.Map(path));
        }

        public static void Copy(string source, string target)
        {
            System.IO.File.Copy(ProcessorPath.Map(source), ProcessorPath.Map(target));
        }

        public static void Delete(string path)
        {
            System.IO.File.Delete(ProcessorPath.Map(path));
        }

        public static DateTime GetLastWriteTime(string path)
        {
            return System.IO.File.GetLastWriteTime(ProcessorPath.Map(path));
        }
    }

    public static class Directory
    {
        public static bool Exists(string path)
        {
            return System.IO.Directory.Exists(ProcessorPath.Map(path));
        }

        public static void CreateDirectory(string path)
        {
            System.IO.Directory.CreateDirectory(ProcessorPath.Map(path));
        }
    }

    public class StreamReader : System.IO.StreamReader
    {
        public StreamReader(string path, Encoding encoding)
            : base(ProcessorPath.Map(path), encoding)
        {
        }
    }

    public class StreamWriter : System.IO.StreamWriter
    {
        public StreamWriter(string path, bool append, Encoding encoding)
            : base(ProcessorPath.Map(path), append, encoding)
        {
        }
    }
}
