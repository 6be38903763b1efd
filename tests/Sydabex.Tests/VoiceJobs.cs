/*
 * Checks the bot's voice commands: joining and leaving, the jukebox list and queue, skipping,
 * volume, replay, repeat and clearing the queue. Each test resets the shared StandIn in its
 * constructor, types commands and then reads per-play packet counts and voice lines from the
 * position that Type returned. Packet counts are checked against the song lengths in the summary,
 * with a margin of three either way.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Sydabex.Tests
{
    /// <summary>
    /// Songs of list a: One, 1.5 s (85 packets with the ten of silence after it), Two, 2.5 s (135),
    /// Long, 4 s (210).
    /// </summary>
    [Collection("bot")]
    public class VoiceJobs
    {
        readonly StandIn discord;
        /// <summary>
        /// Per-guild repeat state file, named with the guild id that !GUILD reports; the tests
        /// write, read and delete it directly.
        /// </summary>
        readonly string repeat;

        public VoiceJobs(StandIn discord)
        {
            this.discord = discord;
            repeat = Path.Combine(discord.Out, "replay/200000000000000001.repeat.txt");
            // xUnit builds a new instance for every test but shares one StandIn, so Reset runs
            // before each test.
            discord.Reset();
        }

        [Fact]
        public void JoinsTheCallersChannel()
        {
            discord.Say("!join", "^voice General: Sydabex joined");
        }

        [Fact]
        public void LeaveResetsRepeat()
        {
            discord.Say("!join", "^voice General: Sydabex joined");
            Thread.Sleep(500);
            // Writing -1 first lets the test see the leave overwrite it with 0.
            File.WriteAllText(repeat, "-1");
            discord.Say("!leave", "^voice General: Sydabex left");
            // Polls up to 100 times, 50 ms apart (about 5 s), since the file may be written only
            // after the reply.
            for (int i = 0; i < 100 && File.ReadAllText(repeat) != "0"; i++)
            {
                Thread.Sleep(50);
            }
            Assert.Equal("0", File.ReadAllText(repeat));
        }

        [Fact]
        public void JukeListsPlaysAndQueues()
        {
            // Without a number, !Juke a lists the songs; only the reply's first line, with the
            // opening fence and One, is checked.
            Assert.Equal("#general Sydabex: ```One", discord.Say("!Juke a", "^#general Sydabex:"));
            int from = discord.Type("!Juke a2");
            StandIn.Wait(discord.Said, from, "^#general Sydabex: Now playing `Two`$");
            // Waiting 1 s lets Two start, so the next !Juke finds a track playing and queues its
            // song instead of playing it.
            Thread.Sleep(1000);
            Assert.Equal("#general Sydabex: One has been added to the queue.", discord.Say("!Juke a1", "^#general Sydabex:"));
            // Two is 2.5 s, so 135 packets and a range of 132 to 138; the queued One plays second
            // at 85, so 82 to 88.
            Assert.InRange(discord.Packets(from), 132, 138);
            Assert.InRange(discord.Packets(from, 2), 82, 88);
            // Song 9 is past the three in list a and is echoed in the reply; "ax" has no number.
            Assert.Equal("#general Sydabex: Invalid Number. 9", discord.Say("!Juke a9", "^#general Sydabex:"));
            Assert.StartsWith("#general Sydabex: Invalid Number.", discord.Say("!Juke ax", "^#general Sydabex:"));
        }

        [Fact]
        public void NextStopsTheTrackAndPlaysTheQueuedOne()
        {
            discord.Say("!Juke a3", "^#general Sydabex: Now playing");
            Thread.Sleep(1000);
            discord.Say("!Juke a1", "has been added to the queue");
            int from = discord.Type("!next");
            // Long would send 210 packets; a count of at most 150 shows that !next cut it short,
            // and the second play is the queued One.
            Assert.InRange(discord.Packets(from), 1, 150);
            Assert.InRange(discord.Packets(from, 2), 82, 88);
        }

        [Fact]
        public void VolumeAppliesToTheNextTrack()
        {
            Assert.Equal("#general Sydabex: Volume has been set to 50%", discord.Say("!vol 50", "^#general Sydabex:"));
            discord.Say("!Juke a3", "^#general Sydabex: Now playing");
            string ffmpeg = "";
            // Polls the ffmpeg command lines up to 40 times, 50 ms apart, for the filter that 50%
            // becomes; the Sleep in the increment clause runs after each miss, and reading /proc
            // ties this test to Linux.
            for (int i = 0; i < 40 && !ffmpeg.Contains("volume = 0.5"); i++, Thread.Sleep(50))
            {
                ffmpeg = string.Join(" ", Process.GetProcessesByName("ffmpeg").Select(p => File.ReadAllText($"/proc/{p.Id}/cmdline")));
            }
            Assert.Contains("volume = 0.5", ffmpeg);
        }

        [Fact]
        public void ReplayPlaysTheLastFileAgain()
        {
            int from = discord.Type("!Juke a2");
            Assert.InRange(discord.Packets(from), 132, 138);
            from = discord.Type("!Replay");
            // Replay sends the same 132 to 138 packets that Two sent.
            Assert.InRange(discord.Packets(from), 132, 138);
        }

        [Fact]
        public void RepeatTogglesAndPlaysTheTrackAgain()
        {
            // Deleting the stored state makes the first toggle report that repeat is on.
            File.Delete(repeat);
            Assert.Equal("#general Sydabex: Repeat is now on.", discord.Say("!Repeat", "^#general Sydabex:"));
            int from = discord.Type("!Juke a1");
            // With repeat on, One plays a second time, so the second count is also 85 packets.
            Assert.InRange(discord.Packets(from, 2), 82, 88);
            from = discord.Type("!Repeat");
            StandIn.Wait(discord.Said, from, "^#general Sydabex: Repeat is now off.$");
            // The play under way ends the repeat; the one before it may still be sending its silence.
            Assert.InRange(discord.UntilQuiet(from, "^voice General: \\d+ packets", 2.5).Count, 1, 2);
        }

        [Fact]
        public void ClearQueueDropsTheQueuedItems()
        {
            int from = discord.Type("!Juke a3");
            StandIn.Wait(discord.Said, from, "^#general Sydabex: Now playing");
            Thread.Sleep(500);
            discord.Say("!Juke a1", "has been added to the queue");
            discord.Say("!Juke a2", "has been added to the queue");
            Assert.Equal("#general Sydabex: Cleared 2 items from queue", discord.Say("!ClearQueue", "^#general Sydabex:"));
            // Only Long's 210 packets are sent, and a single packets line before 2.5 s of quiet
            // shows that the cleared items never played.
            Assert.InRange(discord.Packets(from), 207, 213);
            Assert.Single(discord.UntilQuiet(from, "^voice General: \\d+ packets", 2.5));
        }
    }
}
