/*
 * Holds one pending play request: a source tag ("you" or "juke"), the guild, the voice channel to
 * join, the channel for replies and the file to play; AudioService appends these and consumes them
 * per guild in order.
 */
using System.Collections.Generic;
using Discord;
using Discord.WebSocket;

namespace Sydabex
{
    public class Queue
    {
        private string app;
        private IGuild guild;
        private IVoiceChannel target;
        private IMessageChannel channel;
        private string query;

        public Queue (string app, IGuild guild, IVoiceChannel target, IMessageChannel channel, string query)
        {
            this.app = app;
            this.guild = guild;
            this.target = target;
            this.channel = channel;
            this.query = query;
        }
        public string App { get => app; set => app = value; }
        public IGuild Guild { get => guild;  set => guild = value; }
        public IVoiceChannel Target { get => target; set => target = value; }
        public IMessageChannel Channel { get => channel; set => channel = value; }
        /// <summary>
        /// Query holds a local file path, not search text, for both sources.
        /// </summary>
        public string Query { get => query; set => query = value; }

    }
}
