using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Crestron.RAD.Drivers.CableBoxes;
using TextResources;
using VoiceControl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppleTvShell.Tests
{
    internal static class Harness
    {
        /// <summary>The processor's files go to a fresh folder of this run.</summary>
        [ModuleInitializer]
        internal static void UseTempRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "appletvshell-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("CRESTRON_ROOT", root);
        }

        /// <summary>Clears what earlier tests left in the driver's shared state.</summary>
        internal static void Reset()
        {
            VoiceRoute.ResetForTests();
            KeyedValueStore.Reset();
            VoiceRouter.ClearBackoff(VoiceRoute.AppleTvPort);
            VoiceBridge.SetTarget(null);
            Licence.Drop();
        }

        /// <summary>Creates and starts a driver as the host does.</summary>
        internal static AppleTvShellTcp StartDriver()
        {
            AppleTvShellTcp driver = new AppleTvShellTcp();
            driver.Initialize(IPAddress.Loopback, VoiceRoute.AppleTvPort);
            driver.Connect();
            return driver;
        }

        /// <summary>Sends one datagram to the driver's loopback responder and returns its reply, or null.</summary>
        internal static string AskBridge(string request)
        {
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                client.Client.ReceiveTimeout = 300;
                byte[] data = Encoding.UTF8.GetBytes(request);
                // The listener may still be binding: a lost datagram is sent again.
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, 46321));
                    try
                    {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        return Encoding.UTF8.GetString(client.Receive(ref from));
                    }
                    catch (SocketException)
                    {
                    }
                }
                return null;
            }
        }

        internal static string Claim(string boxId)
        {
            return AskBridge(StringTable.GetString586() + "|x|" + VoiceRoute.AppleTvPort + "|y|" + boxId);
        }

        /// <summary>The command that sends a key with its action (tap, press or release).</summary>
        internal static string Key(string key, string action)
        {
            return StringTable.GetString246() + key + action;
        }

        internal static string Console(string line)
        {
            string reply = null;
            Assert.True(Crestron.SimplSharp.CrestronConsole.SendControlSystemCommand(line, ref reply));
            return reply;
        }
    }

    /// <summary>Plays the box on its loopback query port: keeps each command and answers it as done.</summary>
    internal sealed class FakeBox : IDisposable
    {
        private readonly UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, VoiceRoute.AppleTvPort));
        private readonly List<KeyValuePair<string, string>> received = new List<KeyValuePair<string, string>>();

        internal FakeBox()
        {
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        /// <summary>The datagrams that answer a command, given its request id; by default one that says it was done.</summary>
        internal Func<string, string, string[]> Answer = (id, command) => new[] { Reply(id, StringTable.GetString365()) };

        internal static string Reply(string id, string body)
        {
            return StringTable.GetString723() + "|" + id + "|" + body;
        }

        /// <summary>The commands received, each with the box id its header named.</summary>
        internal List<KeyValuePair<string, string>> Received
        {
            get { lock (this.received) { return new List<KeyValuePair<string, string>>(this.received); } }
        }

        internal int Count(string command)
        {
            return this.Received.Count(entry => entry.Key == command);
        }

        /// <summary>Waits until the command has come, and returns the box id it was sent to.</summary>
        internal string WaitFor(string command, int timeoutMs = 3000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < timeoutMs)
            {
                foreach (KeyValuePair<string, string> entry in this.Received)
                {
                    if (entry.Key == command)
                    {
                        return entry.Value ?? string.Empty;
                    }
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException("The box never got " + command);
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    string text = Encoding.UTF8.GetString(this.socket.Receive(ref from));
                    bool withBox = text.StartsWith(StringTable.GetString721(), StringComparison.Ordinal);
                    string[] parts = text.Substring(StringTable.GetString721().Length)
                        .Split(new[] { StringTable.GetString688() }, withBox ? 3 : 2, StringSplitOptions.None);
                    lock (this.received)
                    {
                        this.received.Add(new KeyValuePair<string, string>(parts[parts.Length - 1], withBox ? parts[1] : null));
                    }
                    foreach (string answer in this.Answer(parts[0], parts[parts.Length - 1]))
                    {
                        byte[] reply = Encoding.UTF8.GetBytes(answer);
                        this.socket.Send(reply, reply.Length, from);
                    }
                }
            }
            catch (Exception)
            {
                // Closed.
            }
        }

        public void Dispose()
        {
            this.socket.Close();
        }
    }

    /// <summary>Licence managers whose service answers as the licensing service does.</summary>
    internal static class Licence
    {
        private static readonly FieldInfo Held = typeof(LicenseGateway).GetField("_manager", BindingFlags.NonPublic | BindingFlags.Static);

        internal static LicenseManager Build(Dictionary<string, string> files, Func<string, LicenseManager.kl> service)
        {
            return new LicenseManager(new LicenseManager.km
            {
                mm = "licence.txt", a = "licenseKey", B = "https://licensing.invalid", b = "org-1", C = "product-1", c = "Driver", mn = "1.0",
                D = "licence", mo = () => "machine-1", mp = (url, body) => service(url),
                mq = text => { }, mr = text => { },
                mv = path => files.TryGetValue(path, out string text) ? text : null,
                mw = (path, text) => files[path] = text,
                mx = path => files.Remove(path)
            });
        }

        internal static LicenseManager.kl Answer(int status, string body)
        {
            return new LicenseManager.kl { A = status, ml = body };
        }

        /// <summary>The service's answers: an activation id, then the given validation status.</summary>
        internal static Func<string, LicenseManager.kl> Service(string validation)
        {
            return url => url.EndsWith("/activate", StringComparison.Ordinal)
                ? Answer(200, "{\"id\":\"activation-1\"}")
                : Answer(200, "{\"status\":\"" + validation + "\"}");
        }

        /// <summary>Begins behind the licence: the gateway holds a manager whose key the service granted.</summary>
        internal static void Grant()
        {
            LicenseManager manager = Build(new Dictionary<string, string>(), Service("granted"));
            manager.mk("KEY-1");
            Held.SetValue(null, manager);
        }

        /// <summary>The gateway builds its own manager again.</summary>
        internal static void Drop()
        {
            Held.SetValue(null, null);
        }
    }
}
