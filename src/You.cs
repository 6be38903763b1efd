/*
 * Routes the guild-only "You" command group to the audio service. A bare argument goes to
 * YoutubeExDL and the "search" subcommand goes to YouSearch, each with the caller's voice channel
 * and the text channel. Both pass "yes" when the current guild is in the service's LLock
 * collection, otherwise an empty string.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Discord.Commands;
using Discord.Audio;
using Discord;
using YoutubeExplode;
using YoutubeSearch;

namespace Sydabex
{
    [Group("You")]
    [RequireContext(ContextType.Guild)]
    public class You : ModuleBase<ICommandContext>
    {
        private readonly AudioService _service;

        public You(AudioService service)
        {
            _service = service;
        }

        /// <summary>
        /// Priority 0 is below SearchCmd's 1, so input beginning with "search" is matched to that
        /// command first.
        /// </summary>
        [Command(RunMode = RunMode.Async), Priority(0)]
        public async Task YouCmd([Remainder] string url)
        {
            Predicate<IGuild> guildFinder = delegate (IGuild lockgf)
            { return lockgf == Context.Guild; };

            // Find returns null when no element matches, so the comparison below holds only for a
            // listed guild.
            IGuild Line = _service.LLock.Find(guildFinder);
            if (Line == Context.Guild)
            {
                await _service.YoutubeExDL(Context.Guild, (Context.User as IVoiceState).VoiceChannel, Context.Channel, url, "yes");
            }
            else
            {
                await _service.YoutubeExDL(Context.Guild, (Context.User as IVoiceState).VoiceChannel, Context.Channel, url, "");
            }
        }
        /// <summary>
        /// RunMode.Async runs the search without holding up the command handler.
        /// </summary>
        [Command("search", RunMode = RunMode.Async), Priority(1)]
        public async Task SearchCmd([Remainder] string query)
        {
            Predicate<IGuild> guildFinder = delegate (IGuild lockgf)
            { return lockgf == Context.Guild; };

            IGuild Line = _service.LLock.Find(guildFinder);
            if (Line == Context.Guild)
            {
                await _service.YouSearch(Context.Guild, (Context.User as IVoiceState).VoiceChannel, Context.Channel, query, "yes");
            }
            else
            {
                await _service.YouSearch(Context.Guild, (Context.User as IVoiceState).VoiceChannel, Context.Channel, query, "");
            }
        }
    }
}
