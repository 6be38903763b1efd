/*
 * Turns chat commands into calls on the shared AudioService: joining and leaving the caller's
 * voice channel, skipping to the next queued track, setting volume, replaying the guild's last
 * file, toggling endless repeat and clearing the guild's queue. Per-guild state lives in
 * AudioService's lists and in text files under its replay folder, keyed by guild ID, so these
 * commands and the Juke module see the same playback state.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Discord;
using Discord.Commands;
using Discord.WebSocket;
using Microsoft.Extensions.DependencyInjection;
using YoutubeExplode;

namespace Sydabex
{
    public class AudioModule : ModuleBase<ICommandContext>
    {
        private readonly AudioService _service;

        public AudioModule(AudioService service)
        {
            _service = service;
        }

        [Command("join", RunMode = RunMode.Async)]
        public async Task JoinCmd()
        {
            // If the caller is not in a voice channel, VoiceChannel is null and JoinAudio
            // dereferences it; the caller is told, as YoutubeExDL tells it.
            try
            {
                await _service.JoinAudio(Context.Guild, (Context.User as IVoiceState).VoiceChannel);
            }
            catch (NullReferenceException)
            {
                await ReplyAsync("You're not in a vaild Voice Channel");
            }
        }

        [Command("leave", RunMode = RunMode.Async)]
        public async Task LeaveCmd()
        {
            await _service.LeaveAudio(Context.Guild);
        }

        [Command("next", RunMode = RunMode.Async)]
        public async Task NextCmd()
        {
            // Leaving ends the connection, resets the repeat file to 0 and releases the guild's
            // lock; the guild's next queued entry, if any, then rejoins and plays. The count
            // covers every guild, and YouProcess returns when none belong to this one.
            await _service.LeaveAudio(Context.Guild);
            if (_service.LQueue.Count > 0)
            {
                await _service.YouProcess(Context.Guild);
            }
        }

        [Command("vol")]
        public async Task VolCmd([Remainder] string vols)
        {
            // A non-numeric argument leaves volparse at 0, so the volume becomes 0, while "50"
            // gives 0.5. The value is read when the next ffmpeg process starts, so a track already
            // playing keeps its volume.
            int.TryParse(vols, out int volparse);
            double vol = volparse / 100.0;
            _service.vol = vol;
            if(_service.vol.Equals(vol))
            {
                await ReplyAsync($"Volume has been set to {vols}%");
            }
        }
        [Command("Replay", RunMode = RunMode.Async)]
        public async Task ReplayCmd()
        {

            Predicate<IGuild> guildFinder = lockgf => lockgf == Context.Guild;
            IGuild Line = _service.LLock.Find(guildFinder);
            // Replays only when the guild is not in the playing list; the path comes from the
            // replay file that SendAudioAsync writes before each play.
            if (Line != Context.Guild)
            {
                string path = File.ReadAllText(_service.lastplaypath + $"{Context.Guild.Id}" + ".replay.txt");
                try
                {
                    await _service.JoinAudio(Context.Guild, (Context.User as IVoiceState).VoiceChannel);
                }
                catch (NullReferenceException)
                {
                    await ReplyAsync("You're not in a vaild Voice Channel");
                }
                await _service.SendAudioAsync(Context.Guild, Context.Channel, path);
            }
        }
        [Command("Repeat",RunMode = RunMode.Async)]
        public async Task RepeatCmd()
        {
            // Reads the guild's repeat file; a missing file counts as off. "-1" means repeat forever.
            if(!File.Exists(_service.lastplaypath + $"{Context.Guild.Id}" + ".repeat.txt") || !File.ReadAllText(_service.lastplaypath + $"{Context.Guild.Id}" + ".repeat.txt").Equals("-1"))
            {
                
                File.WriteAllText(_service.lastplaypath + $"{Context.Guild.Id}" + ".repeat.txt", "-1");
                await ReplyAsync("Repeat is now on.");
            }
            else
            {
                File.WriteAllText(_service.lastplaypath + $"{Context.Guild.Id}" + ".repeat.txt", "0");
                await ReplyAsync("Repeat is now off.");
            }
        }
        [Command("ClearQueue")]
        public async Task ClearQueueCmd()
        {
            // The queue holds every guild's entries, so the drop in count is the number removed
            // for this guild: 5 entries with 2 from here leave 3 and report 2.
            int count = _service.LQueue.Count;
            await _service.YouClearQueue(Context.Guild);
            await ReplyAsync($"Cleared {count - _service.LQueue.Count} items from queue");
        }
    }
}
