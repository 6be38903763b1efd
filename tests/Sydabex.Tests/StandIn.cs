using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Sydabex.Tests
{
    /// <summary>
    /// The stand-in servers and the built bot, started once for the whole run as the README's
    /// start command starts them.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string Token = "MTAwMDAwMDAwMDAwMDAwMDAx.c3RhbmQtaW4.c3RhbmQtaW4tdG9rZW4tZm9yLXN5ZGFiZXg";
        public readonly string Out;
        public readonly List<string> Said = new List<string>();
        public readonly List<string> Console = new List<string>();
        readonly Process server, bot;

        public StandIn()
        {
            string config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Sydabex.slnx")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            Out = Path.Combine(root, "src/bin", config, "net10.0");
            File.WriteAllText(Path.Combine(Out, "conf/token.txt"), Token);
            File.Delete(Path.Combine(Out, "log.txt"));
            Array.ForEach(Directory.GetFiles(Path.Combine(Out, "down")), File.Delete);
            string ca = Path.Combine(Out, "standin-ca.pem");
            // Tones of different lengths, so that packet counts tell the tracks apart.
            Directory.CreateDirectory(Path.Combine(Out, "songs/a"));
            foreach (var (file, seconds) in new[] { ("one", "1.5"), ("two", "2.5"), ("long", "4") })
            {
                Process.Start("ffmpeg", $"-v error -y -f lavfi -i sine=duration={seconds} {Out}/songs/a/{file}.ogg").WaitForExit();
            }
            File.WriteAllText(Path.Combine(Out, "songs/a.txt"), "One\none.ogg\nTwo\ntwo.ogg\nLong\nlong.ogg\n");

            server = Start(Path.Combine(root, "stubs/Server/bin", config, "net10.0/StandIn.dll") + " " + ca, Out, Said);
            Wait(Said, 0, "^stand-in: listening");
            bot = Start("Sydabex.dll", Out, Console, ca);
            Wait(Console, 0, "Gateway: Ready");
        }

        static Process Start(string arguments, string folder, List<string> lines, string ca = null)
        {
            var start = new ProcessStartInfo("dotnet", arguments) { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            if (ca != null)
            {
                start.Environment["SSL_CERT_FILE"] = ca;
            }
            var process = new Process { StartInfo = start };
            process.OutputDataReceived += (_, e) => { lock (lines) { if (e.Data != null) lines.Add(e.Data); } };
            process.Start();
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// The <paramref name="nth"/> line from index <paramref name="from"/> on that matches,
        /// waiting for it.
        /// </summary>
        public static string Wait(List<string> lines, int from, string pattern, int seconds = 30, int nth = 1)
        {
            for (var until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(50))
            {
                lock (lines)
                {
                    string found = lines.Skip(from).Where(line => Regex.IsMatch(line, pattern)).Skip(nth - 1).FirstOrDefault();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            throw new TimeoutException($"nothing matched {pattern}:\n{string.Join("\n", lines.Skip(from))}");
        }

        /// <summary>
        /// Types a line into the stand-in, as tester in #general, and returns the stand-in's first
        /// line after it that matches.
        /// </summary>
        public string Say(string line, string pattern, int seconds = 30) => Wait(Said, Type(line), pattern, seconds);

        /// <summary>
        /// Types a line and returns the index of the stand-in's next line.
        /// </summary>
        public int Type(string line)
        {
            int mark;
            lock (Said)
            {
                mark = Said.Count;
            }
            server.StandardInput.WriteLine(line);
            return mark;
        }

        /// <summary>
        /// The stand-in's matching lines from index <paramref name="from"/> on, once none has come
        /// for <paramref name="quiet"/> seconds.
        /// </summary>
        public List<string> UntilQuiet(int from, string pattern, double quiet)
        {
            var found = new List<string>();
            for (var since = DateTime.Now; DateTime.Now - since < TimeSpan.FromSeconds(quiet); Thread.Sleep(50))
            {
                lock (Said)
                {
                    var now = Said.Skip(from).Where(line => Regex.IsMatch(line, pattern)).ToList();
                    if (now.Count > found.Count)
                    {
                        found = now;
                        since = DateTime.Now;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// The packets of the <paramref name="nth"/> stretch of speaking from index
        /// <paramref name="from"/> on.
        /// </summary>
        public int Packets(int from, int nth = 1) => int.Parse(Regex.Match(Wait(Said, from, "^voice General: \\d+ packets", 30, nth), "\\d+").Value);

        /// <summary>
        /// Out of voice, with nothing queued, before a voice job's test.
        /// </summary>
        public void Reset()
        {
            Type("!leave");
            Say("!ClearQueue", "^#general Sydabex: Cleared");
            UntilQuiet(0, "^voice General: \\d+ packets", 0.5);
        }

        public void Dispose()
        {
            bot.Kill(true);
            server.Kill(true);
        }
    }

    [CollectionDefinition("bot")]
    public class BotCollection : ICollectionFixture<StandIn>
    {
    }
}
