/*
 * Checks two things: the room finder, which walks an object graph through fields, properties and
 * delegate targets to collect trimmed area names and resource ids, and the bridge helpers that
 * pick one media room from a room list and the found items. The walk is bounded by depth and by
 * count, it copes with cycles, and it records member lookups that throw in its report instead of
 * stopping. The small types below give the walk a chain, a cycle, a delegate target and a property
 * name declared twice.
 */
using System;
using System.Collections.Generic;
using Crestron.RAD.Drivers.CableBoxes;
using Crestron.TestRooms;
using TextResources;
using VoiceControl;
using Xunit;

namespace Crestron.TestRooms
{
    // Driver-side types: the walk follows members of types in this namespace.
    internal sealed class Node
    {
        internal string AreaName;
        internal int AreaResourceId;
        /// <summary>
        /// This is an int field that is not an id field, and the tests expect its 7 never to appear
        /// among the found ids.
        /// </summary>
        internal int Index = 7;
        /// <summary>
        /// Linking nodes builds chains deep enough to reach the depth limit, and it can also build
        /// a cycle.
        /// </summary>
        internal Node Next;
        internal Action Handler;
    }

    internal class NamedOnce
    {
        public int name { get { return 1; } }
    }

    internal sealed class NamedTwice : NamedOnce
    {
        /// <summary>
        /// Hiding the base property with one of another type leaves two properties called name, so
        /// a lookup by name throws an ambiguous-match error.
        /// </summary>
        public new string name { get { return "twice"; } }
    }

    internal sealed class Holder
    {
        /// <summary>
        /// Holding a NamedTwice brings the walk to the property whose lookup throws.
        /// </summary>
        internal NamedTwice Area = new NamedTwice();
    }
}

namespace AppleTvShell.Tests
{
    /// <summary>
    /// Owner sits outside the walked namespace; its AreaName "Porch" is still found because the
    /// walk follows the Handler delegate to its target.
    /// </summary>
    internal sealed class Owner
    {
        internal string AreaName = "Porch";

        internal void Touch()
        {
        }
    }

    public sealed class RoomTests
    {
        [Fact]
        public void NamesAndIdsAreFoundThroughMembersAndDelegateTargets()
        {
            Node node = new Node { AreaName = " Den ", AreaResourceId = 12, Handler = new Owner().Touch };
            // A null root is accepted and skipped. " Den " comes back trimmed as "Den", and only
            // 12 is reported as an id.
            RoomFinder.FoundItems found = RoomFinder.Look(null, node);
            Assert.Equal(new[] { "Den", "Porch" }, Sorted(found.FoundNames));
            Assert.Equal(new[] { 12 }, found.FoundIds);
        }

        [Fact]
        public void TheWalkStopsAtItsDepthAndCountAndSurvivesCyclesAndThrowingMembers()
        {
            Node chain = null;
            // This builds level0 through level6 with level0 at the root, and only level0 to level4
            // are found, so the walk goes five nodes deep.
            for (int level = 6; level >= 0; level--)
            {
                chain = new Node { AreaName = "level" + level, Next = chain };
            }
            Assert.Equal(new[] { "level0", "level1", "level2", "level3", "level4" }, Sorted(RoomFinder.Look(chain).FoundNames));

            object[] many = new object[600];
            for (int i = 0; i < many.Length; i++)
            {
                many[i] = new Node { AreaName = "room" + i };
            }
            // 600 nodes in a single array still give only 500 names, the walk's count limit.
            Assert.Equal(500, RoomFinder.Look(many).FoundNames.Count);

            Node first = new Node { AreaName = "First" };
            // First and Second point at each other; each name is found once and the walk ends.
            first.Next = new Node { AreaName = "Second", Next = first };
            RoomFinder.FoundItems found = RoomFinder.Look(new Holder(), first);
            Assert.Equal(new[] { "First", "Second" }, Sorted(found.FoundNames));
            // The ambiguous lookup on Holder's NamedTwice is written to the report, while the
            // names from the cycle are still found.
            Assert.Contains("AmbiguousMatchException", found.Report.ToString());
        }

        [Fact]
        public void ARoomMatchIsDescribedOnlyForOneNamedRoomOrRoomsAllOff()
        {
            RoomFinder.FoundItems none = new RoomFinder.FoundItems();
            RoomFinder.FoundItems den = new RoomFinder.FoundItems();
            den.FoundNames.Add("Den");
            // Den named and off gives the first text and Den named and on gives the second. With
            // nothing named, the first text comes when all rooms other than 1001 are off, and the
            // third when one of them is on or room 1001 is the only room.
            Assert.Equal(StringTable.GetString25(), VoiceBridge.DescribeRoomMatch(Rooms(Room(1001, "Basic", true), Room(2, "Den", false)), den));
            Assert.Equal(StringTable.GetString543(), VoiceBridge.DescribeRoomMatch(Rooms(Room(1001, "Basic", true), Room(2, "Den", true)), den));
            Assert.Equal(StringTable.GetString25(), VoiceBridge.DescribeRoomMatch(Rooms(Room(1001, "Basic", true), Room(2, "Den", false), Room(3, "Kitchen", false)), none));
            Assert.Equal(StringTable.GetString583(), VoiceBridge.DescribeRoomMatch(Rooms(Room(2, "Den", true), Room(3, "Kitchen", false)), none));
            Assert.Equal(StringTable.GetString583(), VoiceBridge.DescribeRoomMatch(Rooms(Room(1001, "Basic", false)), none));
        }

        [Fact]
        public void TheSingleRoomIsTheOnePoweredOrTheNamedOneAndOtherwiseTheCandidatesAreGiven()
        {
            RoomFinder.FoundItems none = new RoomFinder.FoundItems();
            RoomFinder.FoundItems kitchen = new RoomFinder.FoundItems();
            kitchen.FoundIds.Add(30);
            string problem;
            // With nothing found, the single powered room that is not 1001 is chosen. Den is off
            // in the next call, so there is no room and the problem is set.
            Assert.Equal("Den", VoiceBridge.FindSingleRoom(Rooms(Room(1001, "Basic", true), Room(2, "Den", true), Room(3, "Kitchen", false)), none, null, out problem).Name);
            Assert.Null(VoiceBridge.FindSingleRoom(Rooms(Room(1001, "Basic", true), Room(2, "Den", false)), none, null, out problem));
            Assert.Equal(StringTable.GetString621(), problem);
            // Found id 30 matches Kitchen because Room sets RoomId to id × 10 (3 × 10 = 30). With
            // both rooms on and nothing found, the problem lists "Den, Kitchen" between two fixed
            // texts.
            Assert.Equal("Kitchen", VoiceBridge.FindSingleRoom(Rooms(Room(2, "Den", true), Room(3, "Kitchen", true)), kitchen, null, out problem).Name);
            Assert.Null(VoiceBridge.FindSingleRoom(Rooms(Room(2, "Den", true), Room(3, "Kitchen", true)), none, null, out problem));
            Assert.Equal(StringTable.GetString622() + "Den, Kitchen" + StringTable.GetString623(), problem);
        }

        private static VoiceBridge.MediaRoom Room(int id, string name, bool on)
        {
            // RoomId is always ten times Id, which lets tests name a room by its found id. A room
            // that is on gets the string-table power value, and an off room gets "off".
            return new VoiceBridge.MediaRoom { Id = id, Name = name, RoomId = id * 10, CurrentPowerState = on ? StringTable.GetString620() : "off" };
        }

        private static List<VoiceBridge.MediaRoom> Rooms(params VoiceBridge.MediaRoom[] rooms)
        {
            return new List<VoiceBridge.MediaRoom>(rooms);
        }

        private static List<string> Sorted(IEnumerable<string> names)
        {
            List<string> sorted = new List<string>(names);
            // An ordinal sort makes the comparisons independent of the order in which the walk
            // found the names.
            sorted.Sort(StringComparer.Ordinal);
            return sorted;
        }
    }
}
