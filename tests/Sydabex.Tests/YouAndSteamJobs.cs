/*
 * Checks the commands that fetch media or store data from the StandIn's catalog: !You by link or
 * by search, its download cache and queue, and !steam lookups. Each test resets the shared
 * StandIn, types a command, waits for the bot's text lines and then checks per-play packet counts.
 * Those counts allow five either way around the catalog's figures.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace Sydabex.Tests
{
    /// <summary>
    /// The stand-in's catalog: Morning Tone (2 s, 110 packets with the silence after it), Noon
    /// Chime (3 s, 160), Evening Bell (2 s), and the game Haystack Jumper at $19.99.
    /// </summary>
    [Collection("bot")]
    public class YouAndSteamJobs
    {
        /// <summary>
        /// Link prefix; the 11-character ids appended to it pick catalog entries.
        /// </summary>
        const string Watch = "https://www.youtube.com/watch?v=";
        readonly StandIn discord;

        public YouAndSteamJobs(StandIn discord)
        {
            this.discord = discord;
            discord.Reset();
        }

        [Fact]
        public void YouDownloadsPlaysThenPlaysTheCachedFile()
        {
            int from = discord.Type("!You " + Watch + "sYdAbExOne1");
            StandIn.Wait(discord.Said, from, "^#general Sydabex: Starting download of Morning Tone$");
            StandIn.Wait(discord.Said, from, "^#general Sydabex: Morning Tone has finished downloading.$");
            // Morning Tone is 2 s, so 110 packets and a range of 105 to 115.
            Assert.InRange(discord.Packets(from), 105, 115);
            from = discord.Type("!You " + Watch + "sYdAbExOne1");
            Assert.InRange(discord.Packets(from), 105, 115);
            // The second request for the same id must play with no new download line, which shows
            // that the cached file was used.
            Assert.DoesNotContain(discord.Said.Skip(from).ToList(), line => line.Contains("Starting download"));
            // While a track plays, the cached file is queued too, and plays after it.
            from = discord.Type("!Juke a2");
            StandIn.Wait(discord.Said, from, "^#general Sydabex: Now playing");
            // Waiting 1 s keeps Two playing when !You arrives, so the video is queued.
            Thread.Sleep(1000);
            discord.Say("!You " + Watch + "sYdAbExOne1", "^#general Sydabex: Morning Tone has been added to the queue.$");
            Assert.InRange(discord.Packets(from), 132, 138);
            Assert.InRange(discord.Packets(from, 2), 105, 115);
            // An id the catalog lacks gives the does-not-exist reply; text that is not a link
            // gives the download failure.
            Assert.Equal("#general Sydabex: Video does not exist. (Is it a Live video?)", discord.Say("!You " + Watch + "zzzzzzzzzzz", "^#general Sydabex:"));
            Assert.Equal("#general Sydabex: Video was not able to be downloaded.", discord.Say("!You nonsense", "^#general Sydabex:"));
        }

        [Fact]
        public void YouWhileATrackPlaysQueuesAndPlaysOnceAfterIt()
        {
            int from = discord.Type("!Juke a3");
            StandIn.Wait(discord.Said, from, "^#general Sydabex: Now playing");
            Thread.Sleep(1000);
            discord.Say("!You " + Watch + "sYdAbExTwo2", "^#general Sydabex: Noon Chime has been added to the queue.$");
            // Long comes first at 210 packets (207 to 213) and Noon Chime second at 160 (155 to
            // 165); exactly two packets lines before 5 s of quiet show that Noon Chime played
            // once.
            Assert.InRange(discord.Packets(from), 207, 213);
            Assert.InRange(discord.Packets(from, 2), 155, 165);
            Assert.Equal(2, discord.UntilQuiet(from, "^voice General: \\d+ packets", 5).Count);
        }

        [Fact]
        public void YouSearchPlaysTheFirstVideoFound()
        {
            int from = discord.Type("!You search evening bell");
            // The escapes make the dots and the question mark in the found link match literally.
            StandIn.Wait(discord.Said, from, "^#general Sydabex: I found https://www\\.youtube\\.com/watch\\?v=sYdAbEx3rd3$");
            StandIn.Wait(discord.Said, from, "^#general Sydabex: Starting download of Evening Bell$");
            Assert.InRange(discord.Packets(from), 105, 115);
        }

        [Fact]
        public void SteamGivesTheFirstResultOrNotFound()
        {
            // The reply gives the first catalog game's name, price and store link.
            Assert.Equal("#general Sydabex: The first result is Haystack Jumper, and it costs $19.99. You can find it here: https://store.steampowered.com/app/4000001/",
                discord.Say("!steam haystack", "^#general Sydabex:"));
            Assert.Equal("#general Sydabex: I couldn't find what you're asking for.", discord.Say("!steam no such game", "^#general Sydabex:"));
        }
    }
}
