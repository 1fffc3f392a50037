/*
 * The tests check the pure parsing and choosing helpers on fixed text and against a fixed UTC
 * instant, Now, so every schedule and guide time is relative to it. Two more tests run small local
 * servers on a free loopback port for WebClientHelper.TrySendWithFallback. One server drops its
 * first connection; the other speaks TLS with a self-signed certificate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using TextResources;
using VoiceControl;
using Xunit;

namespace AppleTvShell.Tests
{
    /// <summary>Settings, queries, schedules, guides, music links and the web helper.</summary>
    public sealed class ParsingTests
    {
        /// <summary>
        /// Fixed at 20:00 UTC, so minute offsets in Entry and Programme give exact times.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2030, 1, 1, 20, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void NetflixTimingsParseSecondsWithinThirtyAndSearchesAreCleaned()
        {
            // Blank text gives the default; a comma is taken as the decimal point, so "1,5" is
            // 1500 ms.
            Assert.Equal(3000, NetflixController.ParseSeconds(" ", 3000, null));
            Assert.Equal(1500, NetflixController.ParseSeconds("1,5", 3000, null));
            Assert.Equal(2250, NetflixController.ParseSeconds("2.25", 3000, "wait"));
            // 30 s is still accepted, while anything above it, negative, not a number or NaN falls
            // back to the default.
            Assert.Equal(30000, NetflixController.ParseSeconds("30", 3000, null));
            foreach (string bad in new[] { "30.5", "-1", "soon", "NaN" })
            {
                Assert.Equal(3000, NetflixController.ParseSeconds(bad, 3000, "wait"));
            }

            // Control characters are removed, the tab becomes a space and the trailing punctuation
            // and quote go.
            Assert.Equal("Dark Matter", NetflixController.SanitizeSearch("\u0001Dark\tMatter?!\""));
            // Text with nothing left after cleaning, text of 121 characters and the GetString565
            // text all give null.
            Assert.Null(NetflixController.SanitizeSearch("...?"));
            Assert.Null(NetflixController.SanitizeSearch(new string('a', 121)));
            Assert.Null(NetflixController.SanitizeSearch(StringTable.GetString565()));
        }

        [Fact]
        public void QueryStringsPairTheirItemsAndTheBaseUrlPrefersTheAppHeader()
        {
            // Items pair as name and value, so the third item "k" is left without a value and
            // dropped; space and & are percent-encoded.
            Assert.Equal("a%20b=x%26y", LoungePairing.BuildQueryString("a b", "x&y", "k"));
            // A null value is written as empty.
            Assert.Equal("k=", LoungePairing.BuildQueryString("k", null));
            // The app header, with its trailing slash trimmed, gives the base; when it is empty,
            // the origin of the description url plus GetString990 is used instead.
            Assert.Equal("http://box.local:8008/apps" + StringTable.GetString991(), LoungePairing.BuildBaseUrl("http://box.local:8008/dd.xml", "http://box.local:8008/apps/"));
            Assert.Equal(("http://box.local:8008" + StringTable.GetString990()).TrimEnd('/') + StringTable.GetString991(), LoungePairing.BuildBaseUrl("http://box.local:8008/dd.xml", string.Empty));
        }

        [Fact]
        public void AScreenIsPairedByItsStateAndADisconnectedStateWins()
        {
            LoungePairing.ScreenStatus status = new LoungePairing.ScreenStatus { ScreenName = "Living room", State = StringTable.GetString546() };
            // Two screen states give two different descriptions.
            Assert.Equal(StringTable.GetString981(), LoungePairing.DescribeScreenStatus(status));
            status.State = StringTable.GetString1111();
            Assert.Equal(StringTable.GetString979(), LoungePairing.DescribeScreenStatus(status));
        }

        [Fact]
        public void EpisodesKeepTheirRuntimeFallbacksAndDropRowsWithoutNetworkNameOrStamp()
        {
            // The six rows cover an episode runtime, a null one, neither, no network, an empty
            // name and an airstamp that does not parse.
            IList<ScheduleService.ScheduleEntry> entries = ScheduleService.ParseEpisodes("["
                + "{\"airstamp\":\"2030-01-01T20:00:00-05:00\",\"runtime\":60,\"show\":{\"name\":\"News\",\"runtime\":30,\"network\":{\"name\":\"NBC\"}}},"
                + "{\"airstamp\":\"2030-01-01T21:00:00Z\",\"runtime\":null,\"show\":{\"name\":\"Late\",\"runtime\":45,\"network\":{\"name\":\"CBS\"}}},"
                + "{\"airstamp\":\"2030-01-01T22:00:00Z\",\"show\":{\"name\":\"Plain\",\"network\":{\"name\":\"ABC\"}}},"
                + "{\"airstamp\":\"2030-01-01T22:00:00Z\",\"show\":{\"name\":\"Web\",\"network\":null}},"
                + "{\"airstamp\":\"2030-01-01T22:00:00Z\",\"show\":{\"name\":\"\",\"network\":{\"name\":\"ABC\"}}},"
                + "{\"airstamp\":\"soon\",\"show\":{\"name\":\"Odd\",\"network\":{\"name\":\"FOX\"}}}]");
            // Rows without a network, with an empty name or with a bad stamp are dropped, and the
            // order is kept.
            Assert.Equal(new[] { "News", "Late", "Plain" }, entries.Select(entry => entry.ShowName));
            // 20:00 at -05:00 is 01:00 UTC the next day.
            Assert.Equal(new DateTime(2030, 1, 2, 1, 0, 0, DateTimeKind.Utc), entries[0].StartTime);
            // Runtime falls back from the episode to the show to 30 minutes: 60 is taken over 30,
            // null gives 45, and nothing at all gives 30.
            Assert.Equal(new[] { 60.0, 45.0, 30.0 }, entries.Select(entry => (entry.EndTime - entry.StartTime).TotalMinutes));
            Assert.Null(ScheduleService.ParseEpisodes("not json"));
        }

        [Fact]
        public void OnAirEntriesMatchExactlyOrNearlyWithAFiveMinuteLead()
        {
            // Offsets are minutes from Now: "Later Show" starts in 4, "Too Late" in 6, and "Ended"
            // ends exactly at Now.
            List<ScheduleService.ScheduleEntry> all = new List<ScheduleService.ScheduleEntry>
            {
                Entry("Ghostbusters", -30, 60), Entry("Ghostbuster", -30, 60), Entry("The Office", -10, 20),
                Entry("Later Show", 4, 60), Entry("Too Late", 6, 60), Entry("Ended", -60, 0)
            };
            // Case and the trailing "!" are ignored.
            Assert.Equal(new[] { "The Office" }, Shows(ScheduleService.FilterAndRank("the office!", all, Now)));
            // The exact name comes before the near match.
            Assert.Equal(new[] { "Ghostbuster", "Ghostbusters" }, Shows(ScheduleService.FilterAndRank("ghostbuster", all, Now)));
            // A start 4 minutes ahead lies within the 5-minute lead and 6 does not; a show that
            // ends at Now no longer counts.
            Assert.Equal(new[] { "Later Show" }, Shows(ScheduleService.FilterAndRank("later show", all, Now)));
            Assert.Empty(ScheduleService.FilterAndRank("too late", all, Now));
            Assert.Empty(ScheduleService.FilterAndRank("ended", all, Now));
            // "of" matches nothing, though it appears inside "The Office".
            Assert.Empty(ScheduleService.FilterAndRank("of", all, Now));
        }

        [Fact]
        public void TheGuideKeepsProgramsNearNowAndAMissingPageKeepsThePreviousList()
        {
            // Only " Newsroom " runs across Now. The others ended two hours ago, start thirteen
            // hours ahead, last no time at all, or have a null title.
            string guide = "{\"channels\":[{\"name\":\"CNN\",\"programmes\":["
                + Programme(-30, 30, "\" Newsroom \"") + "," + Programme(-180, -120, "\"Old\"") + ","
                + Programme(780, 840, "\"Tomorrow\"") + "," + Programme(0, 0, "\"Empty\"") + "," + Programme(0, 60, "null") + "]}]}";
            GuideService.ApplyGuide(guide, null, Now);
            // The title comes back with its spaces trimmed.
            Assert.Equal(new[] { "Newsroom" }, Shows(GuideService.GetSubscribedPrograms()));
            // A null guide and one that does not parse leave the previous list in place.
            GuideService.ApplyGuide(null, null, Now);
            GuideService.ApplyGuide("not json", "{}", Now);
            Assert.Equal(new[] { "Newsroom" }, Shows(GuideService.GetSubscribedPrograms()));
        }

        [Fact]
        public void MusicLinksPreferTheArtistThenAlbumThenTrackThenTheFirstResult()
        {
            List<ItunesLookup.Song> songs = new List<ItunesLookup.Song>
            {
                Song("Intro", "Opening Act", "Prelude", "t0", "c0", null),
                Song("Prince", "Someone", "Covers", "t1", "c1", "a1"),
                Song("Billie Jean", "Michael Jackson", "Thriller", "t2", "c2", "a2"),
                Song("Kiss", "Prince", "Parade", "t3", "c3", "a3")
            };
            string match;
            // "Prince" is also a track name, but the artist match wins and gives its artist link.
            Assert.Equal("a3", ItunesLookup.PickBestViewUrl(songs, "Prince", out match));
            // The album and artist words together give the album link.
            Assert.Equal("c2", ItunesLookup.PickBestViewUrl(songs, "thriller michael jackson", out match));
            // The track name together with the artist gives the track link.
            Assert.Equal("t2", ItunesLookup.PickBestViewUrl(songs, "Billie Jean by Michael Jackson", out match));
            // With no match, the first song's track link is used.
            Assert.Equal("t0", ItunesLookup.PickBestViewUrl(songs, "nothing like it", out match));
            songs[0].TrackViewUrl = null;
            // A null link on the first song gives null rather than the next song's link; an empty
            // list also gives null.
            Assert.Null(ItunesLookup.PickBestViewUrl(songs, "nothing like it", out match));
            Assert.Null(ItunesLookup.PickBestViewUrl(new List<ItunesLookup.Song>(), "Prince", out match));
        }

        [Fact]
        public void AnErrorStatusComesBackWithItsBodyAndTheTransportThatAnsweredGoesFirstNextTime()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int connections = 0;
            // A background thread, so it cannot keep the test process alive; Stop makes
            // AcceptTcpClient throw, which ends the loop.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            // The first connection is dropped unanswered, so the first transport tried fails.
                            if (Interlocked.Increment(ref connections) == 1)
                            {
                                continue;
                            }
                            Answer(client.GetStream(), "HTTP/1.1 404 Not Found\r\nContent-Length: 7\r\nConnection: close\r\n\r\nmissing");
                        }
                    }
                }
                catch (Exception)
                {
                    // Stopped.
                }
            }) { IsBackground = true }.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/lineup";
            try
            {
                int status;
                string body, error;
                // A 404 still counts as a success, with its status and body returned; two
                // connections show that the first transport failed and a second one answered.
                Assert.True(WebClientHelper.TrySendWithFallback(StringTable.GetString174(), url, null, null, null, null, 5, false, out status, out body, out error));
                Assert.Equal(404, status);
                Assert.Equal("missing", body);
                Assert.Equal(2, connections);
                string answered = WebClientHelper.GetWinningTransport();

                Assert.True(WebClientHelper.TrySendWithFallback(StringTable.GetString174(), url, null, null, null, null, 5, false, out status, out body, out error));
                // The next call starts with the transport that answered, so it needs just one more
                // connection, making three.
                Assert.Equal(answered, WebClientHelper.GetWinningTransport());
                Assert.Equal(3, connections);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ASelfSignedServerAnswersWhenCertificateErrorsAreIgnored()
        {
            // Valid from a day ago to a day ahead, so small clock differences cannot make the
            // certificate expired or not yet valid.
            X509Certificate2 certificate = new CertificateRequest("CN=processor", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        using (SslStream stream = new SslStream(client.GetStream()))
                        {
                            stream.AuthenticateAsServer(certificate);
                            Answer(stream, "HTTP/1.1 200 OK\r\nContent-Length: 5\r\nConnection: close\r\n\r\nrooms");
                        }
                    }
                    catch (SocketException)
                    {
                        return;
                    }
                    catch (Exception)
                    {
                        // Writing to a client that has gone.
                    }
                }
            }) { IsBackground = true }.Start();
            try
            {
                int status;
                string body, error;
                // The true flag before the out parameters is what this call passes, and with it
                // the answer from the self-signed server is returned.
                Assert.True(WebClientHelper.TrySendWithFallback(StringTable.GetString174(), "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/", null, null, null, null, 5, true, out status, out body, out error));
                Assert.Equal(200, status);
                Assert.Equal("rooms", body);
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>Reads a request's headers, then writes the answer; a client that closes without a request ends the reading.</summary>
        private static void Answer(Stream stream, string response)
        {
            byte[] buffer = new byte[4096];
            string request = string.Empty;
            int read;
            // Only up to the blank line that ends the headers is read, so the answer follows the
            // request; a read of 0 from a closed client ends the loop too.
            while (!request.Contains("\r\n\r\n") && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                request += Encoding.ASCII.GetString(buffer, 0, read);
            }
            byte[] answer = Encoding.ASCII.GetBytes(response);
            stream.Write(answer, 0, answer.Length);
        }

        private static ScheduleService.ScheduleEntry Entry(string show, int startMinutes, int endMinutes)
        {
            return new ScheduleService.ScheduleEntry { ShowName = show, NetworkName = "Net", StartTime = Now.AddMinutes(startMinutes), EndTime = Now.AddMinutes(endMinutes) };
        }

        private static string Programme(int startMinutes, int stopMinutes, string title)
        {
            // Seconds from the Unix epoch to Now; offsets are given in minutes, so each one is
            // multiplied by 60.
            long epoch = (long)(Now - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            return "{\"start\":" + (epoch + startMinutes * 60) + ",\"stop\":" + (epoch + stopMinutes * 60) + ",\"title\":" + title + "}";
        }

        private static ItunesLookup.Song Song(string track, string artist, string album, string trackUrl, string albumUrl, string artistUrl)
        {
            return new ItunesLookup.Song { TrackName = track, ArtistName = artist, CollectionName = album, TrackViewUrl = trackUrl, CollectionViewUrl = albumUrl, ArtistViewUrl = artistUrl };
        }

        private static string[] Shows(IEnumerable<ScheduleService.ScheduleEntry> entries)
        {
            return entries.Select(entry => entry.ShowName).ToArray();
        }
    }
}
