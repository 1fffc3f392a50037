// Stand-in for the control system's SDK (Crestron.SimplSharp): the processor's console, error log,
// timers and network adapter, as the driver calls them. Not the real SDK; written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

namespace Crestron.SimplSharp
{
    public delegate void ConsoleCommandFunction(string args);

    public delegate void CTimerCallbackFunction(object userSpecific);

    public enum ConsoleAccessLevelEnum
    {
        AccessProgrammer
    }

    public enum EthernetAdapterType
    {
        EthernetLANAdapter
    }

    /// <summary>The processor's console: it keeps the commands registered with it and runs typed lines.</summary>
    public static class CrestronConsole
    {
        private static readonly Dictionary<string, ConsoleCommandFunction> Commands = new Dictionary<string, ConsoleCommandFunction>(StringComparer.OrdinalIgnoreCase);

        [ThreadStatic]
        private static StringBuilder response;

        public static void PrintLine(string text)
        {
            Console.WriteLine(text);
        }

        /// <summary>False when a command of that name is already registered.</summary>
        public static bool AddNewConsoleCommand(ConsoleCommandFunction function, string name, string help, ConsoleAccessLevelEnum access, bool isPublic)
        {
            lock (Commands)
            {
                if (Commands.ContainsKey(name))
                {
                    return false;
                }
                Commands[name] = function;
                return true;
            }
        }

        /// <summary>Answers the console line being run; outside one it is printed.</summary>
        public static void ConsoleCommandResponse(string text)
        {
            if (response != null)
            {
                response.Append(text);
            }
            else
            {
                Console.Write(text);
            }
        }

        /// <summary>
        /// Runs one console line as typed at the processor: its first word names the command and
        /// the rest is handed to it. False, with the reply untouched, when no such command is registered.
        /// </summary>
        public static bool SendControlSystemCommand(string command, ref string reply)
        {
            string line = (command ?? string.Empty).Trim();
            int space = line.IndexOf(' ');
            ConsoleCommandFunction function;
            lock (Commands)
            {
                if (!Commands.TryGetValue(space < 0 ? line : line.Substring(0, space), out function))
                {
                    return false;
                }
            }
            StringBuilder outer = response;
            response = new StringBuilder();
            try
            {
                function(space < 0 ? string.Empty : line.Substring(space + 1).Trim());
                reply = response.ToString();
            }
            finally
            {
                response = outer;
            }
            return true;
        }
    }

    /// <summary>The processor's error log, written to standard error.</summary>
    public static class ErrorLog
    {
        public static void Notice(string message)
        {
            Console.Error.WriteLine("Notice: " + message);
        }

        public static void Warn(string message)
        {
            Console.Error.WriteLine("Warning: " + message);
        }

        public static void Error(string message)
        {
            Console.Error.WriteLine("Error: " + message);
        }
    }

    /// <summary>
    /// One-shot timer: calls back once after its due time, again after each Reset, and not after
    /// Stop or Dispose. The callback runs outside the timer's lock.
    /// </summary>
    public sealed class CTimer : IDisposable
    {
        private readonly object sync = new object();
        private readonly CTimerCallbackFunction callback;
        private Timer timer;
        private int generation;
        private bool disposed;

        public CTimer(CTimerCallbackFunction callback, long dueTime)
        {
            this.callback = callback;
            this.Reset(dueTime);
        }

        public void Reset(long dueTime)
        {
            lock (this.sync)
            {
                if (this.disposed)
                {
                    return;
                }
                if (this.timer != null)
                {
                    this.timer.Dispose();
                }
                this.timer = new Timer(this.Fire, ++this.generation, dueTime, Timeout.Infinite);
            }
        }

        public void Stop()
        {
            lock (this.sync)
            {
                this.generation++;
                if (this.timer != null)
                {
                    this.timer.Dispose();
                    this.timer = null;
                }
            }
        }

        public void Dispose()
        {
            lock (this.sync)
            {
                this.disposed = true;
            }
            this.Stop();
        }

        private void Fire(object armed)
        {
            lock (this.sync)
            {
                // A timer that was reset, stopped or disposed since it was armed stays silent.
                if (this.disposed || (int)armed != this.generation)
                {
                    return;
                }
                this.generation++;
            }
            this.callback(null);
        }
    }

    /// <summary>This machine's network adapter: the current address is 127.0.0.1, the MAC a real one.</summary>
    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_CURRENT_IP_ADDRESS,
            GET_MAC_ADDRESS
        }

        public static short GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType type)
        {
            return (short)type;
        }

        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapterId)
        {
            if (parameter == ETHERNET_PARAMETER_TO_GET.GET_CURRENT_IP_ADDRESS)
            {
                return "127.0.0.1";
            }
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                byte[] mac = adapter.GetPhysicalAddress().GetAddressBytes();
                if (mac.Length == 6 && mac.Any(part => part != 0))
                {
                    return string.Join(":", mac.Select(part => part.ToString("x2")));
                }
            }
            return string.Empty;
        }
    }
}
