/*
 * Plays tracks from numbered lists under the songs folder. Each list is a text file named by a
 * single character, whose lines alternate between a display name and the file name of that track
 * in a folder of the same name. A command of just that character shows the names; the character
 * followed by a number plays or queues the matching track through AudioService.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Discord;
using Discord.Commands;
using Discord.WebSocket;

namespace Sydabex
{
    [Group("Juke")]
    public class Juke : ModuleBase
    {
        public string dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "/songs/";
        private readonly AudioService _service;

        public Juke(AudioService service)
        {
            _service = service;
        }
        [Command(RunMode = RunMode.Async)]
        public async Task JukeCmd([Remainder] string parse)
        {
            // Shows nothing when no list file matches the character.
            if (parse.Length.Equals(1))
            {
                var filenames = from file in Directory.EnumerateFiles(dir, "*") select Path.GetFileName(file);

                var files = filenames.ToList();

                if (files.Contains($"{parse}.txt"))
                {
                    List<string> AlphaList = File.ReadAllLines(dir + parse + ".txt").ToList();
                    // Even-indexed lines are the display names, so only those are shown.
                    var everyother = AlphaList.Where((x, i) => i % 2 == 0);
                    var content = String.Join(Environment.NewLine, everyother.ToArray()); 

                    var output = $"```{content}```";

                    await ReplyAsync(output);
                }
            }
            if (parse.Length > 1)
            {
                // For "a3", list is "a" and songnumber is "3"; a non-numeric rest leaves songint
                // 0, which the reply shows.
                string list = parse.Remove(1, parse.Length - 1);
                string songnumber = parse.Remove(0, 1);
                if(!int.TryParse(songnumber, out int songint) || songint < 1)
                {
                    await ReplyAsync($"Invalid Number. {songint}");
                    return;
                }
                string playbackdir = $"{dir}{list}/";
                List<string> AlphaList = File.ReadAllLines(dir + list + ".txt").ToList();
                var names = AlphaList.Where((x, i) => i % 2 == 0);
                var tracknames = AlphaList.Where((x, i) => i % 2 == 1);
                // Track 3 is the third pair: its name is at line index 4 and its file at index 5
                // of the list.
                if (songint > tracknames.Count())
                {
                    await ReplyAsync($"Invalid Number. {songint}");
                    return;
                }
                Predicate<IGuild> guildFinder = lockgf => lockgf == Context.Guild;
                IGuild Line = _service.LLock.Find(guildFinder);
                
                // A guild already streaming gets the track queued under "juke"; YouProcess plays
                // it when the current track ends.
                if (Line == Context.Guild)
                {
                    await _service.Queue("juke", Context.Guild, (Context.User as IVoiceState).VoiceChannel, Context.Message.Channel, $"{playbackdir}{tracknames.ElementAt(songint - 1)}");
                    await ReplyAsync($"{names.ElementAt(songint - 1)} has been added to the queue.");
                    return;
                }
                await ReplyAsync($"Now playing `{names.ElementAt(songint - 1)}`");
                try
                {
                    await _service.JoinAudio(Context.Guild, (Context.User as IVoiceState).VoiceChannel);
                }
                catch (NullReferenceException)
                {
                    await ReplyAsync("You're not in a vaild Voice Channel");
                }
                // Still runs after a failed join; with no connection it records the replay path
                // and plays nothing.
                await _service.SendAudioAsync(Context.Guild, Context.Message.Channel, $"{playbackdir}{tracknames.ElementAt(songint - 1)}");
                return;
            }
        }
    }
}
