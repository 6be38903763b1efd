/*
 * Drives the bot through its text commands by typing lines into the shared StandIn and checking
 * the replies and the log. Each test sends a message with Type or Say and matches the bot's answer
 * by regex. The int that Type returns is a position in Said, and later waits start there, so only
 * lines after that message count. The Collection attribute groups this class with the other bot
 * tests, so xUnit runs them one at a time against the same StandIn.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Sydabex.Tests
{
    [Collection("bot")]
    public class TextJobs
    {
        readonly StandIn discord;

        public TextJobs(StandIn discord)
        {
            this.discord = discord;
        }

        [Fact]
        public void StartLogsToConsoleAndLogFile()
        {
            Assert.Contains("Gateway: Ready", File.ReadAllText(Path.Combine(discord.Out, "log.txt")));
        }

        [Fact]
        public void EveryMessageIsLogged()
        {
            discord.Type("just chatting");
            // Waits on the console output, so the line is printed before the log file is read
            // below; the channel name there is padded to a fixed width.
            StandIn.Wait(discord.Console, 0, @"\[    general\] tester : just chatting$");
            Assert.Contains("tester : just chatting", File.ReadAllText(Path.Combine(discord.Out, "log.txt")));
        }

        [Fact]
        public void PlaneJokeRunsUntilThePunchline()
        {
            Assert.EndsWith("Oh, that's bad.", discord.Say("Sydabex, A man fell out of a plane.", "^#general Sydabex:"));
            Assert.EndsWith("Oh, that's good.", discord.Say("Good thing he had a parachute, so good", "^#general Sydabex:"));
            Assert.EndsWith("Oh, that's bad.", discord.Say("The parachute didn't open, too bad", "^#general Sydabex:"));
            // The punchline gets no reply and ends the joke: the next reply is ping's.
            int from = discord.Type("No, that's bad, he missed the haystack.");
            // The extra "good" would draw a reply if the joke were still running, so Pong being
            // the first reply after the punchline shows the joke ended.
            discord.Type("good");
            discord.Type("!ping");
            Assert.Equal("#general Sydabex: Pong!", StandIn.Wait(discord.Said, from, "^#general Sydabex:"));
        }

        [Fact]
        public void Ping()
        {
            Assert.Equal("#general Sydabex: Pong!", discord.Say("!ping", "^#general Sydabex:"));
        }

        [Fact]
        public void RollIsFromOneToTheNumberGiven()
        {
            // Takes the trailing digits of the reply, so "!r 6" must give a number from 1 through
            // 6.
            int roll = int.Parse(Regex.Match(discord.Say("!r 6", "^#general Sydabex: Your Roll is"), @"\d+$").Value);
            Assert.InRange(roll, 1, 6);
            Assert.Equal("#general Sydabex: Please Enter a Number", discord.Say("!r six", "^#general Sydabex:"));
        }

        [Fact]
        public void IdsOfCallerAndGuild()
        {
            // These are the fixed caller and guild ids the StandIn reports; the guild id also
            // names the repeat file in the voice tests.
            Assert.Equal("#general Sydabex: Your ID is 100000000000000002", discord.Say("!ID", "^#general Sydabex:"));
            Assert.Equal("#general Sydabex: Your Guild ID is 200000000000000001", discord.Say("!GUILD", "^#general Sydabex:"));
        }

        [Fact]
        public void SydabexDumpsItsText()
        {
            int from = discord.Type("!Sydabex");
            StandIn.Wait(discord.Said, from, "```$");
            string said;
            // Holds the list's lock while copying, so the join sees a single snapshot of the
            // lines.
            lock (discord.Said)
            {
                // Substring strips the 18-character "#general Sydabex: " prefix only from the
                // first line; the later lines of a multi-line reply are joined with \n as sent.
                said = string.Join("\n", discord.Said.Skip(from)).Substring("#general Sydabex: ".Length);
            }
            // TrimEnd drops the file's trailing newlines because the reply closes the code block
            // right after the text.
            Assert.StartsWith("```" + File.ReadAllText(Path.Combine(discord.Out, "sydabex.txt")).TrimEnd('\n') + "```", said);
        }
    }
}
