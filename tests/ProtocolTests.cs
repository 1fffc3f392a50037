/*
 * Drives a started driver against a fake box and checks which commands reach the box: keypad
 * digits are buffered and sent after a pause, a held arrow is released when another key is
 * pressed, and the voice probe ignores session calls that come out of order. The constructor
 * builds a fresh harness, licence, box and driver for each test, and Dispose takes them down
 * again, so no test sees another's state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Drivers.CableBoxes;
using TextResources;
using VoiceControl;
using Xunit;

namespace AppleTvShell.Tests
{
    /// <summary>The keypad and held keys of the protocol, and the voice session's states.</summary>
    public sealed class ProtocolTests : IDisposable
    {
        /// <summary>
        /// Records every command the driver sends; the assertions read what was sent from here.
        /// </summary>
        private readonly FakeBox box;
        private readonly AppleTvShellTcp driver;

        public ProtocolTests()
        {
            // The reset comes before the licence and driver so that nothing left by an earlier
            // test is carried in.
            Harness.Reset();
            Licence.Grant();
            this.box = new FakeBox();
            this.driver = Harness.StartDriver();
        }

        public void Dispose()
        {
            this.driver.Dispose();
            this.box.Dispose();
            // Resetting after both disposals leaves the harness clear for the next test class.
            Harness.Reset();
        }

        [Fact]
        public void DigitsTuneAfterTheTimeoutAndASixthDigitStartsANewEntry()
        {
            Stopwatch clock = Stopwatch.StartNew();
            this.driver.KeypadNumber(4);
            this.box.WaitFor(StringTable.GetString241() + "4", 4000);
            // A lone digit is only sent once the entry times out, so at least 2400 ms must pass
            // before the prefixed "4" arrives within the 4000 ms wait.
            Assert.True(clock.ElapsedMilliseconds >= 2400);

            // The first five digits make "12345" and the sixth starts a new entry, so Enter sends
            // only the prefix plus "6" and "12345" is never sent.
            for (uint digit = 1; digit <= 6; digit++)
            {
                this.driver.KeypadNumber(digit);
            }
            this.driver.Enter();
            this.box.WaitFor(StringTable.GetString241() + "6");
            Assert.Equal(0, this.box.Count(StringTable.GetString241() + "12345"));
        }

        [Fact]
        public void PressingAnotherKeyReleasesTheHeldOne()
        {
            // Up is held when channel up is pressed, so the box must see press up, release up,
            // press channel, release channel, in that order.
            this.driver.PressArrowKey(ArrowDirections.Up);
            this.driver.PressChannelUp();
            this.driver.ReleaseChannel();
            string up = StringTable.GetString249();
            string channel = StringTable.GetString236();
            this.box.WaitFor(Harness.Key(channel, StringTable.GetString248()));
            List<string> sent = this.box.Received.ConvertAll(entry => entry.Key);
            // Dropping this command leaves only the press and release pairs in the comparison.
            sent.RemoveAll(command => command == StringTable.GetString131());
            Assert.Equal(new[] { Harness.Key(up, StringTable.GetString247()), Harness.Key(up, StringTable.GetString248()), Harness.Key(channel, StringTable.GetString247()), Harness.Key(channel, StringTable.GetString248()) }, sent);
        }

        [Fact]
        public void ASecondBeginDataBeforeBeginAndASecondEndChangeNothing()
        {
            // A valid key file exists while the probe runs; the finally block deletes it so no
            // later test finds it.
            GroqApiKeyStore.WriteKeyFile("test-cloud-key-0123456789");
            TsrVoiceProbe probe = new TsrVoiceProbe();
            List<bool> seen = new List<bool>();
            probe.ReadyToBeginVoiceSessionChanged += (sender, args) => seen.Add(args.Value);
            try
            {
                // Data and an end before any begin change nothing, and the probe stays ready.
                probe.SendVoiceData(new byte[] { 1, 2, 3 });
                probe.EndVoiceSession();
                Assert.True(probe.ReadyToBeginVoiceSession);
                probe.BeginVoiceSession();
                // The repeated begin and end are ignored, so the ready event fires only twice:
                // false on the first begin and true on the first end.
                probe.BeginVoiceSession();
                probe.EndVoiceSession();
                probe.EndVoiceSession();
                Assert.Equal(new[] { false, true }, seen);
            }
            finally
            {
                GroqApiKeyStore.DeleteKeyFile();
                probe.Dispose();
            }
        }
    }
}
