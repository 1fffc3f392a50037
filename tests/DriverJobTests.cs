/*
 * Each test starts an AppleTvShellTcp through Harness.StartDriver, drives it with the host's
 * commands and checks three things: what FakeBox received (Count, WaitFor), the answers of
 * Harness.Console and Harness.AskBridge, and the state of VoiceRoute. Keys reach the box only
 * after Licence.Grant, so tests that send keys grant first. The harness is reset around every
 * test, so no route, licence or setting carries over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.API.Capabilities.Events;
using Crestron.DeviceDrivers.API.Capabilities.VoiceControl;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Drivers.CableBoxes;
using TextResources;
using VoiceControl;
using Xunit;

namespace AppleTvShell.Tests
{
    /// <summary>One test a job, each through a driver started as the host starts it.</summary>
    public sealed class DriverJobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own FakeBox, and
        /// Dispose runs after each one.
        /// </summary>
        private readonly FakeBox box;

        public DriverJobTests()
        {
            // Reset comes before the box is made so that state left by another test class is gone
            // before this test starts.
            Harness.Reset();
            this.box = new FakeBox();
        }

        public void Dispose()
        {
            this.box.Dispose();
            // Reset again after the box is disposed, so the next test starts without this one's
            // licence or routes.
            Harness.Reset();
        }

        [Fact]
        public void StartRegistersTheRouteTheConsoleCommandsAndTheResponder()
        {
            AppleTvShellTcp driver = Harness.StartDriver();
            // One live route per started driver; the count back at 0 after Dispose shows that
            // disposing unregisters the route.
            Assert.Equal(1, VoiceRoute.LiveCount);
            // The same argument is given to each of the three console commands, and every one must
            // answer with something.
            foreach (string command in new[] { StringTable.GetString872(), StringTable.GetString874(), StringTable.GetString876() })
            {
                Assert.NotNull(Harness.Console(command + " " + StringTable.GetString900()));
            }
            Assert.StartsWith(StringTable.GetString587(), Harness.AskBridge(StringTable.GetString589()));

            driver.Dispose();
            Assert.Equal(0, VoiceRoute.LiveCount);
        }

        [Fact]
        public void KeysAreRefusedWithoutALicenceAndReachTheBoxBehindIt()
        {
            AppleTvShellTcp driver = Harness.StartDriver();
            string up = StringTable.GetString249();
            driver.ArrowKey(ArrowDirections.Up);
            // A refused key leaves nothing to wait for, so the test gives it half a second to
            // arrive before checking that none did.
            Thread.Sleep(500);
            Assert.Equal(0, this.box.Count(Harness.Key(up, StringTable.GetString245())));

            // From here on the same key must get through.
            Licence.Grant();
            driver.ArrowKey(ArrowDirections.Up);
            this.box.WaitFor(Harness.Key(up, StringTable.GetString245()));
            // Two presses before one release must produce exactly one message in the GetString247
            // form, followed by the GetString248 form on release, so a repeated press while the
            // key is held is not sent again.
            driver.PressArrowKey(ArrowDirections.Up);
            driver.PressArrowKey(ArrowDirections.Up);
            driver.ReleaseArrowKey();
            this.box.WaitFor(Harness.Key(up, StringTable.GetString248()));
            Assert.Equal(1, this.box.Count(Harness.Key(up, StringTable.GetString247())));
            driver.Dispose();
        }

        [Fact]
        public void KeypadDigitsTuneOnEnterAndClearDropsThem()
        {
            Licence.Grant();
            AppleTvShellTcp driver = Harness.StartDriver();
            // Digits collect until Enter: 1 then 2 go out as a single message, the GetString241
            // prefix followed by "12".
            driver.KeypadNumber(1);
            driver.KeypadNumber(2);
            driver.Enter();
            this.box.WaitFor(StringTable.GetString241() + "12");

            driver.KeypadNumber(3);
            driver.Clear();
            driver.Enter();
            // With the digit dropped, Enter selects instead of tuning.
            this.box.WaitFor(Harness.Key(StringTable.GetString232(), StringTable.GetString245()));
            // No message with the prefix and "3" shows that the cleared digit never went out.
            Assert.Equal(0, this.box.Count(StringTable.GetString241() + "3"));
            driver.Dispose();
        }

        [Fact]
        public void PowerOffSendsItsCommandAndPowerOnWakesOnAClaimOrAfterItsWait()
        {
            Licence.Grant();
            AppleTvShellTcp driver = Harness.StartDriver();
            driver.PowerOff();
            this.box.WaitFor(StringTable.GetString231());

            Stopwatch clock = Stopwatch.StartNew();
            // PowerOn is followed 200 ms later by a claim from "box-4". The wake command must then
            // carry that id and arrive within 1.5 s, so a claim cuts the wait short.
            driver.PowerOn();
            Thread.Sleep(200);
            Assert.NotNull(Harness.Claim("box-4"));
            Assert.Equal("box-4", this.box.WaitFor(StringTable.GetString1102()));
            Assert.True(clock.ElapsedMilliseconds < 1500);

            // With no claim this time, the loop polls every 20 ms for the second wake command. It
            // fails after 4 s and requires at least 1.9 s, so PowerOn goes ahead only after its
            // wait runs out.
            clock.Restart();
            driver.PowerOn();
            while (this.box.Count(StringTable.GetString1102()) < 2)
            {
                Assert.True(clock.ElapsedMilliseconds < 4000);
                Thread.Sleep(20);
            }
            Assert.True(clock.ElapsedMilliseconds >= 1900);
            driver.Dispose();
        }

        [Fact]
        public void CachedAppsBecomeMediaServicesAndOneLaunches()
        {
            string cache = CachedFileStore.ResolveCachedCopy(StringTable.GetString119(), StringTable.GetString122());
            // Two lines are written: the one with a tab gives id "com.example.tv" and name
            // "Example TV", and "no tab here" must be skipped, hence Single.
            CachedFileStore.WriteAllText(cache, "com.example.tv\tExample TV\nno tab here\n");
            AppleTvShellTcp driver = Harness.StartDriver();
            List<IMediaService> services = driver.GetMediaServices();
            Assert.Single(services);
            Assert.Equal("com.example.tv", services[0].Id);
            Assert.Equal("Example TV", services[0].FriendlyName);

            // The services are listed without a licence, but launching one needs it.
            Licence.Grant();
            driver.SelectMediaService("com.example.tv");
            this.box.WaitFor(StringTable.GetString225() + "com.example.tv");
            driver.Dispose();
            CachedFileStore.DeleteIfExists(cache);
        }

        [Fact]
        public void SettingsReachTheRouteAndASharedOneFallsBackWhenItsOwnerGoes()
        {
            AppleTvShellTcp first = Harness.StartDriver();
            // The value stored on the route is compared with GetString518, not with the
            // GetString522 passed in, so the setting is translated before it is stored.
            first.SetUserAttribute(StringTable.GetString218(), StringTable.GetString522());
            // The text "2.5" arrives as seconds and is stored as 2500 ms.
            first.SetUserAttribute(StringTable.GetString537(), "2.5");
            Assert.Equal(StringTable.GetString518(), VoiceRoute.OnlyOne.LiveTvSetting);
            Assert.Equal(2500, VoiceRoute.OnlyOne.Netflix.SearchWaitMs);

            // target is private and static in VoiceBridge, so it is read by reflection; being
            // static, one value is shared by every driver.
            FieldInfo target = typeof(VoiceBridge).GetField("target", BindingFlags.NonPublic | BindingFlags.Static);
            first.SetUserAttribute(StringTable.GetString222(), "Room A");
            // The driver that set the shared value last wins; disposing it puts back the value of
            // the driver still running.
            AppleTvShellTcp second = Harness.StartDriver();
            second.SetUserAttribute(StringTable.GetString222(), "Room B");
            Assert.Equal("Room B", target.GetValue(null));
            second.Dispose();
            Assert.Equal("Room A", target.GetValue(null));
            first.Dispose();
        }

        [Fact]
        public void VoiceSessionsNeedALicenceAndReportReadiness()
        {
            AppleTvShellTcp driver = Harness.StartDriver();
            ITsrVoiceControllable voice = (ITsrVoiceControllable)driver.Capabilities.GetInterface(typeof(ITsrVoiceControllable));
            List<bool> seen = new List<bool>();
            voice.ReadyToBeginVoiceSessionChanged += (sender, args) => seen.Add(args.Value);
            // Without a licence, beginning a session changes nothing: readiness stays true and no
            // event is raised.
            voice.BeginVoiceSession();
            Assert.True(voice.ReadyToBeginVoiceSession);

            Licence.Grant();
            GroqApiKeyStore.WriteKeyFile("test-cloud-key-0123456789");
            try
            {
                // With a licence and a key file, beginning makes the driver not ready and ending
                // makes it ready again, so the handler sees false then true.
                voice.BeginVoiceSession();
                Assert.False(voice.ReadyToBeginVoiceSession);
                voice.EndVoiceSession();
                Assert.Equal(new[] { false, true }, seen);
            }
            finally
            {
                // In finally, so the key file is removed even when an assertion fails, before it
                // can affect the next test.
                GroqApiKeyStore.DeleteKeyFile();
                driver.Dispose();
            }
        }

        [Fact]
        public void TheResponderTakesClaimsAndAnswersRoomRequests()
        {
            AppleTvShellTcp driver = Harness.StartDriver();
            // A claim is answered with the GetString587 prefix, the GetString959 part, the port
            // and GetString960, and the claimed id becomes the route's BoxId.
            Assert.Equal(StringTable.GetString587() + StringTable.GetString959() + VoiceRoute.AppleTvPort + StringTable.GetString960(), Harness.Claim("box-8"));
            Assert.Equal("box-8", VoiceRoute.OnlyOne.BoxId);
            // Once a box is claimed, the room request gets the full answer, where the first test
            // only checks its prefix.
            Assert.Equal(StringTable.GetString587() + StringTable.GetString583(), Harness.AskBridge(StringTable.GetString589()));
            driver.Dispose();
        }

        [Fact]
        public void ConsoleCommandsAnswer()
        {
            AppleTvShellTcp driver = Harness.StartDriver();
            // An unknown key name gets the GetString888 reply followed by GetString512.
            Assert.Equal(StringTable.GetString888() + StringTable.GetString512(), Harness.Console(StringTable.GetString872() + " not-a-key"));
            Assert.EndsWith(StringTable.GetString512(), Harness.Console(StringTable.GetString874() + " what is on"));
            Assert.StartsWith(StringTable.GetString901(), Harness.Console(StringTable.GetString876() + " " + StringTable.GetString900()));
            driver.Dispose();
        }

        [Fact]
        public void AKeyGivenThroughTheSettingLeavesTheDriverUnlicensedHere()
        {
            AppleTvShellTcp driver = Harness.StartDriver();
            driver.SetUserAttribute(StringTable.GetString224(), "LICENCE-KEY-0001");
            // A key given through the setting is not enough: the status still reads "not licensed"
            // and a Down key never reaches the box.
            Assert.Contains("not licensed", LicenseGateway.GetLicenseStatus());
            driver.ArrowKey(ArrowDirections.Down);
            Thread.Sleep(500);
            Assert.Equal(0, this.box.Count(Harness.Key(StringTable.GetString250(), StringTable.GetString245())));
            driver.Dispose();
        }
    }
}
