/*
 * Plays local audio files into Discord voice channels, one connection per guild, and fetches
 * YouTube videos to disk to feed them. A play request joins the voice channel, then SendAudioAsync
 * pipes the file through an ffmpeg child process as raw PCM into the voice connection, marking the
 * guild busy in LLock while it copies. After a track ends the per-guild repeat file may replay it,
 * and then YouProcess starts the guild's next queued entry. LQueue and LLock are plain lists
 * shared by every guild and command.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Discord;
using Discord.Audio;
using Discord.Commands;
using Discord.WebSocket;
using Microsoft.Extensions.DependencyInjection;
using YoutubeExplode;
using YoutubeExplode.Exceptions;
using YoutubeExplode.Videos;
using YoutubeExplode.Videos.Streams;
using YoutubeSearch;

namespace Sydabex
{
    public class AudioService
    {
        /// <summary>
        /// Keyed by guild ID; an entry exists from a successful connect until LeaveAudio removes
        /// it, and SendAudioAsync plays nothing for a guild without one.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, IAudioClient> ConnectedChannels = new ConcurrentDictionary<ulong, IAudioClient>();
        /// <summary>
        /// Folder for each guild's &lt;id&gt;.replay.txt, the last played path, and
        /// &lt;id&gt;.repeat.txt, the repeat count.
        /// </summary>
        public readonly string lastplaypath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "/replay/";
        public readonly string youdownloadpath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "/down/";
        /// <summary>
        /// Fraction passed to ffmpeg's volume filter; 0.2 plays at a fifth of the source level.
        /// </summary>
        public double vol = .2;
        /// <summary>
        /// Guilds with a track currently copying; commands check it to queue a request rather than
        /// start a second stream.
        /// </summary>
        public List<IGuild> LLock = new List<IGuild>();
        /// <summary>
        /// Pending play requests of all guilds in arrival order; YouProcess takes the first one for
        /// a guild.
        /// </summary>
        public List<Queue> LQueue = new List<Queue>();


        public async Task JoinAudio(IGuild guild, IVoiceChannel target)
        {
            // When already connected the existing client is kept and target is not checked. A null
            // target throws NullReferenceException at the guild check, which callers catch.
            if (ConnectedChannels.TryGetValue(guild.Id, out _))
            {
                return;
            }
            if (target.Guild.Id != guild.Id)
            {
                return;
            }

            IAudioClient audioClient = await target.ConnectAsync();

            ConnectedChannels.TryAdd(guild.Id, audioClient);
        }

        public async Task LeaveAudio(IGuild guild)
        {
            if (ConnectedChannels.TryRemove(guild.Id, out IAudioClient client))
            {
                // StopAsync returns before the client has disconnected, and a join before then loses
                // its new connection, so leaving waits for the disconnect.
                var disconnected = new TaskCompletionSource<bool>();
                client.Disconnected += ex => Task.FromResult(disconnected.TrySetResult(true));
                await client.StopAsync();
                await disconnected.Task;
                // Leaving also turns repeat off and frees the guild lock, so a later play starts
                // fresh instead of being queued.
                File.WriteAllText(lastplaypath + $"{guild.Id}" + ".repeat.txt", "0");
                Predicate<IGuild> guildFinder = lockgf => lockgf == guild;
                LLock.RemoveAll(guildFinder);
            }
        }
        public async Task SendAudioAsync(IGuild guild, IMessageChannel channel, string path)
        {
            if (!File.Exists(path))
            {
                await channel.SendMessageAsync("File does not exist.");
                return;
            }
            // Recorded before the connection check, so Replay finds the path even when nothing was
            // played.
            File.WriteAllText(lastplaypath + $"{guild.Id}" + ".replay.txt", path);

            if (ConnectedChannels.TryGetValue(guild.Id, out IAudioClient client))
            {
                //AUDIO OUT VOICE
                Stream output = CreateStream(path).StandardOutput.BaseStream;
                AudioOutStream stream = client.CreatePCMStream(AudioApplication.Music);
                try
                {
                    LLock.Add(guild);
                    await output.CopyToAsync(stream);
                }
                catch (TaskCanceledException) { Console.WriteLine("FFMPEG Canceled"); }
                catch (OperationCanceledException) { Console.WriteLine("FFMPEG Canceled"); }
                // Any other failure frees the guild before it is passed on, so later plays are not
                // queued behind a track that has ended.
                catch (Exception) { LLock.Remove(guild); throw; }
                await stream.FlushAsync().ConfigureAwait(false);
                LLock.Remove(guild);
                // A count above 0 is decremented and the track replays, -1 replays without
                // changing the file, 0 ends. With the file at 2 the track plays three times in
                // all.
                if (File.Exists(lastplaypath + $"{guild.Id}" + ".repeat.txt"))
                {
                    string RepNum = File.ReadAllText(lastplaypath + $"{guild.Id}" + ".repeat.txt");
                    int RepInt = Int32.Parse(RepNum);
                    if (RepInt > 0)
                    {
                        RepInt -= 1;
                        File.WriteAllText(lastplaypath + $"{guild.Id}" + ".repeat.txt", $"{RepInt}");
                        await SendAudioAsyncRepeat(guild, channel, path);
                    }
                    if (RepInt < 0)
                    {
                        await SendAudioAsyncRepeat(guild, channel, path);
                    }
                }
                // Reached after the awaited replays above return; YouProcess then starts this
                // guild's next entry, if any.
                if (LQueue.Count > 0)
                {
                    await YouProcess(guild);
                }
            }
        }
        public async Task SendAudioAsyncRepeat(IGuild guild, IMessageChannel channel, string path)
        {
            await SendAudioAsync(guild, channel, path);
        }
        /// <summary>
        /// ffmpeg reads the file, drops video, applies the volume and writes stereo 16-bit
        /// little-endian PCM at 48 kHz to stdout, the format the PCM voice stream takes.
        /// </summary>
        private Process CreateStream(string path)
        {
            return Process.Start(new ProcessStartInfo
            {
                FileName = "ffmpeg",
                Arguments = $@"-hide_banner -loglevel panic -i ""{path}"" -vn -filter:a ""volume = {vol}"" -ac 2 -f s16le -ar 48000 pipe:1",
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
        }
        public async Task YoutubeExDL(IGuild guild, IVoiceChannel target, IMessageChannel channel, string url,string queue="")
        {
            var client = new YoutubeClient();
            // TryParse gives null for text that is not a video URL or ID, and id.Value then throws
            // InvalidOperationException, answered below as a failed download.
            var id = VideoId.TryParse(url);
            try
            {
                // Get video info
                var videoInfo = await client.Videos.GetAsync(id.Value);
                
                var streamInfoSet = await client.Videos.Streams.GetManifestAsync(id.Value);
                // Select streams
                var streamInfo = streamInfoSet.GetMuxedStreams().TryGetWithHighestVideoQuality();
                //Determine filename
                var fileName = $"{videoInfo.Id}.{streamInfo.VideoQuality}.mp4";
                string filePath = $"{youdownloadpath}{fileName}";
                // A cached file skips the download, and is queued like one while the guild plays.
                if (File.Exists(filePath))
                {
                    await JoinAudio(guild, target);
                    if (queue.Equals("yes"))
                    {
                        await Queue("you", guild, target, channel, filePath);
                        await channel.SendMessageAsync($"{videoInfo.Title} has been added to the queue.");
                        return;
                    }
                    await SendAudioAsync(guild, channel, filePath);
                    return;
                }
                await channel.SendMessageAsync($"Starting download of {videoInfo.Title}");
                // Download stream
                await client.Videos.Streams.DownloadAsync(streamInfo, filePath);
                await channel.SendMessageAsync($"{videoInfo.Title} has finished downloading.");
                
                // A failed join sends the message and carries on; without a connection
                // SendAudioAsync only records the replay path.
                try
                {
                    await JoinAudio(guild, target);
                }
                catch (NullReferenceException)
                {
                    await channel.SendMessageAsync("You're not in a vaild Voice Channel");
                }
                // Only the value "yes" enqueues; any other value plays at once.
                if (queue.Equals("yes"))
                {
                    await Queue("you", guild, target, channel, filePath);
                    await channel.SendMessageAsync($"{videoInfo.Title} has been added to the queue.");
                    return;
                }
                await SendAudioAsync(guild, channel, filePath);
            }
            catch (InvalidOperationException)
            {
                await channel.SendMessageAsync("Video was not able to be downloaded.");
            }
            catch (NullReferenceException)
            {
                await channel.SendMessageAsync("Video does not exist. (Is it a Live video?)");
            }
            catch (VideoUnavailableException)
            {
                await channel.SendMessageAsync("Video does not exist. (Is it a Live video?)");
            }
            
        }
        public async Task YouSearch(IGuild guild, IVoiceChannel target, IMessageChannel channel, string query,string queue="")
        {
            VideoSearch items = new VideoSearch();
            // Uses just the first result returned; an empty result sends nothing.
            foreach (var item in items.SearchQuery(query, 1))
            {
                await channel.SendMessageAsync($"I found {item.Url}");
                
                await YoutubeExDL(guild, target, channel, item.Url, queue);
                
                break;
            }
        }
        public Task Queue (string app, IGuild guild, IVoiceChannel target, IMessageChannel channel, string query)
        {
            LQueue.Add(new Queue(app, guild, target, channel, query));
            return Task.CompletedTask;
        }
        /// <summary>
        /// Takes this guild's oldest entry and removes it before playing, since SendAudioAsync
        /// calls back here when the track ends and would otherwise pick the same entry again.
        /// </summary>
        public async Task YouProcess (IGuild queueguild)
        {
            Predicate<Queue> guildFinder = queuegf => queuegf.Guild == queueguild;
            Queue Line = LQueue.Find(guildFinder);
            if (Line == null)
            {
                return;
            }
            string app = Line.App;
            IGuild guild = Line.Guild;
            IVoiceChannel target = Line.Target;
            IMessageChannel channel = Line.Channel;
            string query = Line.Query;
            LQueue.Remove(Line);
            // "you" and "juke" entries play the same way; an entry with any other source is
            // removed without playing.
            if (app.Equals("you"))
            {
                await JoinAudio(guild, target);
                await SendAudioAsync(guild, channel, query);
                return;
            }
            if (app.Equals("juke"))
            {
                await JoinAudio(guild, target);
                await SendAudioAsync(guild, channel, query);
            }
        }
        public Task YouClearQueue (IGuild queueguild)
        {
            // Removes every entry for the guild, leaving other guilds' entries in their order.
            Predicate<Queue> guildFinder = queuegf => queuegf.Guild == queueguild;
            LQueue.RemoveAll(guildFinder);
            return Task.CompletedTask;
        }
    }
}
