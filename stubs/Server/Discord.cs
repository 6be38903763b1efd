// Part of the Discord stand-in (see Program.cs): the REST API and the gateway.
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn
{
    public class Discord
    {
        public const ulong BotId = 100000000000000001, TesterId = 100000000000000002;
        public const ulong GuildId = 200000000000000001, GeneralId = 200000000000000002, VoiceId = 200000000000000003;

        WebSocket gateway;
        int sequence;
        long lastMessageId = 300000000000000000;
        bool messageContent;

        public string Describe() => $"guild {GuildId}, #general {GeneralId}, voice General {VoiceId}, tester {TesterId}";

        public void Map(WebApplication app)
        {
            app.Use(async (context, next) =>
            {
                if (context.Request.Host.Host == "discord.com" && context.Request.Path.StartsWithSegments("/api") && !IsBotToken(context.Request.Headers.Authorization))
                {
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsync("{\"message\": \"401: Unauthorized\", \"code\": 0}");
                    return;
                }
                await next();
            });
            app.MapGet("/api/v10/users/@me", () => Program.Json(User(BotId)));
            app.MapGet("/api/v10/gateway/bot", () => Program.Json(new
            {
                url = "wss://discord.com/gateway",
                shards = 1,
                session_start_limit = new { total = 1000, remaining = 1000, reset_after = 0, max_concurrency = 1 }
            }));
            app.MapPost("/api/v10/channels/{id}/messages", async (ulong id, HttpRequest request) =>
            {
                var body = await JsonNode.ParseAsync(request.Body);
                string content = (string)body["content"];
                Console.WriteLine($"#{(id == VoiceId ? "General" : "general")} Sydabex: {content}");
                var message = Message(id, BotId, content);
                await Dispatch("MESSAGE_CREATE", message);
                return Program.Json(message);
            });
            app.Map("/gateway", Gateway);
        }

        /// <summary>
        /// Discord's bot-token form: three dot-separated parts, the first the bot's id in base64.
        /// </summary>
        static bool IsBotToken(string authorization)
        {
            string[] parts = authorization?.StartsWith("Bot ") == true ? authorization.Substring(4).Split('.') : new string[0];
            try
            {
                string first = parts[0].PadRight((parts[0].Length + 3) / 4 * 4, '=');
                return parts.Length == 3 && ulong.TryParse(Encoding.UTF8.GetString(Convert.FromBase64String(first)), out _);
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException)
            {
                return false;
            }
        }

        /// <summary>
        /// A line typed on the stand-in's stdin: a message from tester in #general.
        /// </summary>
        public Task Say(string line) => Dispatch("MESSAGE_CREATE", Message(GeneralId, TesterId, messageContent ? line : ""));

        async Task Gateway(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            var socket = gateway = await context.WebSockets.AcceptWebSocketAsync();
            await Program.Send(socket, new { op = 10, d = new { heartbeat_interval = 41250 } });
            for (JsonNode frame; (frame = await Program.Receive(socket)) != null;)
            {
                switch ((int)frame["op"])
                {
                    case 1:
                        await Program.Send(socket, new { op = 11 });
                        break;
                    case 2:
                        // Discord sends a message's text only to a client that asks for MessageContent.
                        messageContent = ((int)frame["d"]["intents"] & (1 << 15)) != 0;
                        await Dispatch("READY", new
                        {
                            v = 10,
                            user = User(BotId),
                            session_id = Guid.NewGuid().ToString("N"),
                            resume_gateway_url = "wss://discord.com/gateway",
                            guilds = new[] { new { id = S(GuildId), unavailable = true } },
                            private_channels = new object[0],
                            application = new { id = S(BotId), flags = 0 }
                        });
                        await Dispatch("GUILD_CREATE", Guild());
                        Console.WriteLine("gateway: Sydabex identified" + (messageContent ? "" : ", without MessageContent"));
                        break;
                    case 6:
                        // No session is kept to resume: the client identifies again.
                        await Program.Send(socket, new { op = 9, d = false });
                        break;
                }
            }
        }

        Task Dispatch(string type, object data) => gateway == null ? Task.CompletedTask
            : Program.Send(gateway, new { op = 0, t = type, s = Interlocked.Increment(ref sequence), d = data });

        static string S(ulong id) => id.ToString();

        static object User(ulong id) => new { id = S(id), username = id == BotId ? "Sydabex" : "tester", discriminator = "0", avatar = (string)null, bot = id == BotId };

        object Message(ulong channel, ulong author, string content) => new
        {
            id = S((ulong)Interlocked.Increment(ref lastMessageId)),
            channel_id = S(channel),
            guild_id = S(GuildId),
            author = User(author),
            content,
            timestamp = DateTimeOffset.UtcNow.ToString("o"),
            type = 0,
            tts = false,
            mention_everyone = false,
            mentions = new object[0],
            mention_roles = new object[0],
            attachments = new object[0],
            embeds = new object[0],
            pinned = false
        };

        object Guild()
        {
            var voiceStates = new List<object> { VoiceState(TesterId, VoiceId) };
            return new
            {
                id = S(GuildId),
                name = "Sydabex",
                owner_id = S(TesterId),
                unavailable = false,
                member_count = 2,
                roles = new[] { new { id = S(GuildId), name = "@everyone", permissions = "3263552", position = 0, color = 0 } },
                emojis = new object[0],
                features = new string[0],
                stickers = new object[0],
                threads = new object[0],
                presences = new object[0],
                guild_scheduled_events = new object[0],
                channels = new[] { Channel(GeneralId, 0, "general"), Channel(VoiceId, 2, "General") },
                members = new[] { Member(BotId), Member(TesterId) },
                voice_states = voiceStates
            };
        }

        static object Channel(ulong id, int type, string name) => new { id = S(id), type, name, guild_id = S(GuildId), position = 0, permission_overwrites = new object[0], bitrate = 64000, user_limit = 0 };

        static object Member(ulong id) => new { user = User(id), roles = new string[0], joined_at = "2026-01-01T00:00:00+00:00", deaf = false, mute = false };

        static object VoiceState(ulong user, ulong? channel) => new
        {
            guild_id = S(GuildId),
            channel_id = channel?.ToString(),
            user_id = S(user),
            member = Member(user),
            session_id = "voice-" + user,
            deaf = false,
            mute = false,
            self_deaf = false,
            self_mute = false,
            suppress = false
        };
    }
}
