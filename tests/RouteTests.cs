/*
 * Tests how live voice routes share box claims and power notices, how the last route is
 * remembered, and how the bridge and router check ports, match replies, back off from silent ports
 * and send a follow-up key. VoiceRoute keeps static clock, load and save hooks that every route
 * shares. The fields capture those hooks when each test instance is built, Dispose puts them back,
 * and Live replaces the clock with the test's own time, so At moves time to exact offsets from
 * Start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Crestron.RAD.Drivers.CableBoxes;
using TextResources;
using VoiceControl;
using Xunit;

namespace AppleTvShell.Tests
{
    /// <summary>Which box each route serves, and how commands reach it.</summary>
    public sealed class RouteTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// These read the hooks before any test replaces them, so Dispose restores the real ones
        /// even when a test fails.
        /// </summary>
        private readonly Func<DateTime> clock = VoiceRoute.Clock;
        private readonly Func<string> loadLast = VoiceRoute.LoadLast;
        private readonly Action<string> saveLast = VoiceRoute.SaveLast;
        private DateTime now = Start;

        public RouteTests()
        {
            Harness.Reset();
        }

        public void Dispose()
        {
            VoiceRoute.Clock = this.clock;
            VoiceRoute.LoadLast = this.loadLast;
            VoiceRoute.SaveLast = this.saveLast;
            Harness.Reset();
        }

        private VoiceRoute Live()
        {
            // The clock is set before construction and registration, so the new route uses test
            // time from the start.
            VoiceRoute.Clock = () => this.now;
            VoiceRoute route = new VoiceRoute();
            route.Register();
            return route;
        }

        private void At(double seconds)
        {
            this.now = Start.AddSeconds(seconds);
        }

        [Fact]
        public void AClaimGoesToTheOnlyLiveRoute()
        {
            VoiceRoute only = this.Live();
            // With only one live route, the claim goes to it without any power-on.
            VoiceRoute.OnClaim(VoiceRoute.AppleTvPort, "box-1");
            Assert.True(only.HasOwnBox);
            Assert.Equal("box-1", only.BoxId);
        }

        [Fact]
        public void WithTwoRoutesAClaimGoesToTheOnePoweredOnWithinFiveSecondsOrIsHeldOldestFirstUntilItExpires()
        {
            VoiceRoute first = this.Live();
            VoiceRoute second = this.Live();
            first.NotePowerOn();
            this.At(1);
            // First powers on at 0 s and the claim comes at 1 s, inside five seconds, so first
            // gets b1 and second gets nothing.
            VoiceRoute.OnClaim(VoiceRoute.AppleTvPort, "b1");
            Assert.Equal("b1", first.BoxId);
            Assert.False(second.HasOwnBox);

            this.At(10);
            // With no recent power-on, b2 at 10 s and b3 at 10.5 s are held. Second powering on at
            // 12 s takes the oldest one, b2, and NotePowerOn returns true when it takes a held
            // claim.
            VoiceRoute.OnClaim(VoiceRoute.AppleTvPort, "b2");
            this.At(10.5);
            VoiceRoute.OnClaim(VoiceRoute.AppleTvPort, "b3");
            Assert.False(second.HasOwnBox);
            this.At(12);
            Assert.True(second.NotePowerOn());
            Assert.Equal("b2", second.BoxId);

            this.At(20);
            // By 20 s no held claim is left for first, so it returns false and keeps b1.
            Assert.False(first.NotePowerOn());
            Assert.Equal("b1", first.BoxId);
        }

        [Fact]
        public void APowerNoticeGoesToTheEarliestRoutePoweredOnWithinTwoSeconds()
        {
            VoiceRoute first = this.Live();
            VoiceRoute second = this.Live();
            first.NotePowerOn();
            this.At(0.5);
            second.NotePowerOn();
            this.At(1);
            // First powered on at 0 s and second at 0.5 s. At 1 s the notice goes to the earliest,
            // first, and at 1.2 s first has already been served, so n2 goes to second.
            Assert.Equal(first.Name, VoiceRoute.OnPowerNotice(VoiceRoute.AppleTvPort, "n1"));
            this.At(1.2);
            Assert.Equal(second.Name, VoiceRoute.OnPowerNotice(VoiceRoute.AppleTvPort, "n2"));

            this.At(5);
            // At 5 s neither power-on is within two seconds, so nobody gets the notice and it is
            // held. First powers on at 5.5 s, takes it, and becomes a Shield route because the
            // notice came on the Shield port.
            Assert.Null(VoiceRoute.OnPowerNotice(VoiceRoute.ShieldPort, "n3"));
            this.At(5.5);
            Assert.True(first.NotePowerOn());
            Assert.True(first.IsShield);
        }

        [Fact]
        public void TheRememberedRouteIsLoadedOnceAndSavedOnlyWhenTheBoxChanges()
        {
            int loads = 0;
            List<string> saved = new List<string>();
            // The remembered route is the port and the box id separated by a newline. It is read
            // while the route is set up, and later calls never read it again, so loads stays at 1.
            VoiceRoute.LoadLast = () => { loads++; return VoiceRoute.ShieldPort + "\nbox-r"; };
            VoiceRoute.SaveLast = saved.Add;
            VoiceRoute route = this.Live();
            Assert.True(route.IsShield);
            Assert.Equal("box-r", route.BoxId);

            // A claim equal to the remembered route saves nothing. A different claim saves the
            // port, a separator and the new box id exactly once.
            VoiceRoute.OnClaim(VoiceRoute.ShieldPort, "box-r");
            Assert.Empty(saved);
            VoiceRoute.OnClaim(VoiceRoute.AppleTvPort, "box-n");
            Assert.Equal(new[] { VoiceRoute.AppleTvPort + StringTable.GetString89() + "box-n" }, saved);
            Assert.Equal(1, loads);
        }

        [Fact]
        public void TheBridgeRefusesOtherPortsAndCutsLongBoxIds()
        {
            VoiceRoute route = this.Live();
            // Ports the bridge does not serve, null included, get the refusal text and leave the
            // route without a box.
            Assert.Equal(StringTable.GetString957(), VoiceRouteBridge.ClaimRoute("46321", "x"));
            Assert.Equal(StringTable.GetString957(), VoiceRouteBridge.ClaimRoute(null, "x"));
            Assert.Equal(StringTable.GetString957(), VoiceRouteBridge.AnnouncePower("port", "x"));
            Assert.False(route.HasOwnBox);

            // A 70-character box id is cut to its first 64 characters.
            VoiceRouteBridge.ClaimRoute("46330", new string('a', 70));
            Assert.Equal(new string('a', 64), route.BoxId);
        }

        [Fact]
        public void OnlyAReplyWithTheRequestsIdCounts()
        {
            Licence.Grant();
            using (FakeBox box = new FakeBox())
            {
                // Only the reply whose id equals the request id counts. The reply with the id plus
                // "0" is skipped, and if it is the only reply the call returns false.
                box.Answer = (id, command) => new[] { FakeBox.Reply(id + "0", "stale"), FakeBox.Reply(id, StringTable.GetString365() + "fresh") };
                string reply;
                Assert.True(VoiceRouter.RouteCommandWithReply("ask", out reply));
                Assert.Equal(StringTable.GetString365() + "fresh", reply);

                box.Answer = (id, command) => new[] { FakeBox.Reply(id + "0", StringTable.GetString365()) };
                Assert.False(VoiceRouter.RouteCommandWithReply("ask", out reply));
            }
        }

        [Fact]
        public void APortThatDoesNotAnswerIsSkippedUntilItsBackoffIsCleared()
        {
            Licence.Grant();
            string reply;
            // With no box listening, the first call fails and backs off the port. The second call
            // fails at once even though the box is up, and sends nothing until ClearBackoff.
            Assert.False(VoiceRouter.RouteCommandWithReply("first", out reply));
            using (FakeBox box = new FakeBox())
            {
                Assert.False(VoiceRouter.RouteCommandWithReply("second", out reply));
                Assert.Empty(box.Received);
                VoiceRouter.ClearBackoff(VoiceRoute.AppleTvPort);
                Assert.True(VoiceRouter.RouteCommandWithReply("third", out reply));
                box.WaitFor("third");
            }
        }

        [Fact]
        public void TheFollowUpKeyGoesOutAfterFourSecondsUnlessAnotherKeyWentOut()
        {
            Licence.Grant();
            ReplyResolver.ResolvedAnswer live = new ReplyResolver.ResolvedAnswer { Kind = "sports", Text = "live", IsLiveSports = true };
            using (FakeBox box = new FakeBox())
            {
                Stopwatch clock = Stopwatch.StartNew();
                // A live-sports answer makes the follow-up key go out about four seconds later: at
                // least 3900 ms, within the 6000 ms wait.
                Assert.True(VoiceRouter.RouteVoiceCommandOn(VoiceRoute.Default, live));
                box.WaitFor(StringTable.GetString814(), 6000);
                Assert.True(clock.ElapsedMilliseconds >= 3900);

                VoiceRouter.RouteVoiceCommandOn(VoiceRoute.Default, live);
                // Another key sent right after the answer cancels its follow-up, so 4.5 s later
                // the box has still seen only the first one.
                VoiceRouter.RouteCommand(StringTable.GetString707() + " key");
                Thread.Sleep(4500);
                Assert.Equal(1, box.Count(StringTable.GetString814()));
            }
        }
    }
}
