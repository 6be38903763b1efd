// Part of the Discord stand-in (see Program.cs): the REST API, the gateway and voice.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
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
        bool botInVoice;
        readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Each stream of RTP packets, by the sequence number it sends next: its count, its last arrival.
        readonly Dictionary<ushort, (int count, DateTime last)> streams = new Dictionary<ushort, (int, DateTime)>();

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
            app.Map("/voice", Voice);
            Task.Run(ReceiveVoice);
            Task.Run(ReportStretches);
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
                    case 4:
                        await VoiceStateUpdate((string)frame["d"]["channel_id"]);
                        break;
                    case 6:
                        // No session is kept to resume: the client identifies again.
                        await Program.Send(socket, new { op = 9, d = false });
                        break;
                }
            }
        }

        async Task VoiceStateUpdate(string channel)
        {
            if (channel == null)
            {
                // Discord would also send the bot's voice state with no channel; it is left out,
                // since `next` rejoins at once and a late one stops the new connection.
                if (botInVoice)
                {
                    Console.WriteLine("voice General: Sydabex left");
                }
                botInVoice = false;
                return;
            }
            botInVoice = true;
            await Dispatch("VOICE_STATE_UPDATE", VoiceState(BotId, ulong.Parse(channel)));
            await Dispatch("VOICE_SERVER_UPDATE", new { token = Guid.NewGuid().ToString("N"), guild_id = S(GuildId), endpoint = "discord.com/voice" });
        }

        async Task Voice(HttpContext context)
        {
            var socket = await context.WebSockets.AcceptWebSocketAsync();
            await Program.Send(socket, new { op = 8, d = new { heartbeat_interval = 13750 } });
            for (JsonNode frame; (frame = await Program.Receive(socket)) != null;)
            {
                switch ((int)frame["op"])
                {
                    case 0:
                        await Program.Send(socket, new { op = 2, d = new { ssrc = 1, ip = "127.0.0.1", port = ((IPEndPoint)udp.Client.LocalEndPoint).Port, modes = new[] { "aead_xchacha20_poly1305_rtpsize" } } });
                        break;
                    case 1:
                        await Program.Send(socket, new { op = 4, d = new { mode = "aead_xchacha20_poly1305_rtpsize", secret_key = RandomNumberGenerator.GetBytes(32).Select(b => (int)b), dave_protocol_version = 0 } });
                        Console.WriteLine("voice General: Sydabex joined");
                        break;
                    case 3:
                        await Program.Send(socket, new { op = 6, d = frame["d"] });
                        break;
                }
            }
        }

        /// <summary>
        /// Answers IP discovery and counts the RTP packets of each stream.
        /// </summary>
        async Task ReceiveVoice()
        {
            while (true)
            {
                var received = await udp.ReceiveAsync();
                byte[] packet = received.Buffer;
                if (packet.Length == 74 && packet[1] == 1)
                {
                    var answer = new byte[74];
                    answer[1] = 2;
                    answer[3] = 70;
                    Array.Copy(packet, 4, answer, 4, 4);
                    Encoding.ASCII.GetBytes("127.0.0.1").CopyTo(answer, 8);
                    answer[72] = (byte)(received.RemoteEndPoint.Port >> 8);
                    answer[73] = (byte)received.RemoteEndPoint.Port;
                    await udp.SendAsync(answer, received.RemoteEndPoint);
                }
                else if (packet.Length > 12 && packet[0] == 0x80)
                {
                    ushort sequence = (ushort)(packet[2] << 8 | packet[3]);
                    lock (streams)
                    {
                        streams.Remove(sequence, out var stream);
                        streams[(ushort)(sequence + 1)] = (stream.count + 1, DateTime.UtcNow);
                    }
                }
            }
        }

        /// <summary>
        /// A stretch of speaking ends when its stream has sent nothing for 200 ms (ten frames).
        /// </summary>
        async Task ReportStretches()
        {
            while (true)
            {
                await Task.Delay(50);
                lock (streams)
                {
                    foreach (var ended in streams.Where(stream => DateTime.UtcNow - stream.Value.last > TimeSpan.FromMilliseconds(200)).ToList())
                    {
                        streams.Remove(ended.Key);
                        Console.WriteLine(FormattableString.Invariant($"voice General: {ended.Value.count} packets ({ended.Value.count / 50.0:0.0} s)"));
                    }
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
                voice_states = new[] { VoiceState(TesterId, VoiceId) }
            };
        }

        static object Channel(ulong id, int type, string name) => new { id = S(id), type, name, guild_id = S(GuildId), position = 0, permission_overwrites = new object[0], bitrate = 64000, user_limit = 0 };

        static object Member(ulong id) => new { user = User(id), roles = new string[0], joined_at = "2026-01-01T00:00:00+00:00", deaf = false, mute = false };

        static object VoiceState(ulong user, ulong channel) => new
        {
            guild_id = S(GuildId),
            channel_id = S(channel),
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
