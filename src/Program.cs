/*
 * Starts the bot: builds the Discord socket client, logs in with the token from conf/token.txt,
 * registers the command modules against a service provider and then waits forever. Every incoming
 * message goes to two handlers: one logs it and hands '!'-prefixed or mention-prefixed messages to
 * the command service, the other runs a call-and-response joke. AudioService and TerraService are
 * singletons, so all module instances share one audio state.
 */
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Discord;
using Discord.Commands;
using Discord.WebSocket;
using Microsoft.Extensions.DependencyInjection;
using Discord.Net.Providers.WS4Net;
using System;

namespace Sydabex
{
    class Program
    {
        /// <summary>
        /// Blocks the main thread on the async startup, which never completes because of the
        /// endless delay.
        /// </summary>
        private static void Main(string[] args)
            => new Program().AsyncMain().GetAwaiter().GetResult();

        private readonly DiscordSocketClient client;
        private readonly CommandService commands = new CommandService();
        private IServiceProvider services;

        int jokelvl = 0;
        
        private Program()
        {
            // The MessageContent intent is requested so the handlers receive message text to match
            // prefixes and phrases.
            client = new DiscordSocketClient(new DiscordSocketConfig
            {
                LogLevel = LogSeverity.Info,
                WebSocketProvider = WS4NetProvider.Instance,
                GatewayIntents = GatewayIntents.AllUnprivileged | GatewayIntents.MessageContent
            });
        }

        private async Task AsyncMain()
        {
            // Handlers are attached before login so connection messages are logged too.
            client.Log += Logger;
            commands.Log += Logger;

            string tokenpath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "/conf/token.txt";
            string token = File.ReadAllText(tokenpath);

            await client.LoginAsync(TokenType.Bot, token);
            await client.StartAsync();
            
            // Modules are registered with the services built: Discord.Net creates each module once
            // as it registers it, and again from the provider passed at execution time.
            await commands.AddModulesAsync(Assembly.GetEntryAssembly(), ConfigureServices());

            // A delay of -1 waits indefinitely, keeping the process alive while the client raises
            // events.
            await Task.Delay(-1);
        }

        IServiceProvider ConfigureServices()
        {
            // Both handlers run for every message the client receives.
            client.MessageReceived += HandleCommand;
            client.MessageReceived += TextCommands;
            return services = new ServiceCollection()
                .AddSingleton(client)
                .AddSingleton(commands)
                .AddSingleton<AudioService>()
                .AddSingleton<TerraService>()
                .BuildServiceProvider();
        }

        public async Task HandleCommand(SocketMessage messageParam)
        {
            if (!(messageParam is SocketUserMessage message)) return;
            
            // Every user message is written to the console and log.txt before the prefix check,
            // commands or not; system messages are skipped above.
            string MessageLog = string.Format("{0,-19} [    {1}] {2} : {3}", DateTime.Now, message.Channel, message.Author, message.Content);
            Console.WriteLine(MessageLog);

            File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + "log.txt", MessageLog + Environment.NewLine);

            // Create a number to track where the prefix ends and the command begins
            int argPos = 0;
            // Determine if the message is a command based on the prefix
            if (!(message.HasCharPrefix('!', ref argPos) ||
                message.HasMentionPrefix(client.CurrentUser, ref argPos)))
                    return;
         
            // Create a WebSocket-based command context based on the message
            var context = new CommandContext(client, message);

            // Execute the command with the command context we just
            // created, along with the service provider for precondition checks.
            await commands.ExecuteAsync(context, argPos, services);
        }

        public async Task TextCommands(SocketMessage messageParam)
        {
            if (!(messageParam is SocketUserMessage message)) return;
            // Bots are ignored so the bot's own replies, which contain "bad" or "good", cannot
            // keep the joke going by themselves.
            if (message.Author.IsBot) return;
            
            if (message.ToString().Equals("Sydabex, A man fell out of a plane."))
            {
                // jokelvl is one field for the whole program, so a joke started in one channel is
                // answered in every channel.
                jokelvl = 1;
                await message.Channel.SendMessageAsync("Oh, that's bad.");
                return;
            }
            // The punchline ends the joke and resets the flag; checked first, as it holds "bad".
            if (message.ToString().Equals("No, that's bad, he missed the haystack."))
            {
                if (jokelvl.Equals(1))
                {
                    jokelvl = 0;
                    return;
                }
            }
            // A message with both words gets the "good" reply, as this check comes first; outside
            // the joke both fall through silently.
            if (message.ToString().Contains("good"))
            {
                if (jokelvl.Equals(1))
                {
                    await message.Channel.SendMessageAsync("Oh, that's good.");
                    return;
                }
            }
            if (message.ToString().Contains("bad"))
            {
                if (jokelvl.Equals(1))
                {
                    await message.Channel.SendMessageAsync("Oh, that's bad.");
                    return;
                }
            }
        }
        static Task Logger(LogMessage lmsg)
        {
            // Saved and restored at the end so the severity colour does not carry into later
            // console output.
            var cc = Console.ForegroundColor;
            switch (lmsg.Severity)
            {
                case LogSeverity.Critical:
                case LogSeverity.Error:
                    Console.ForegroundColor = ConsoleColor.Red;
                    break;
                case LogSeverity.Warning:
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    break;
                case LogSeverity.Info:
                    Console.ForegroundColor = ConsoleColor.White;
                    break;
                case LogSeverity.Verbose:
                case LogSeverity.Debug:
                    Console.ForegroundColor = ConsoleColor.DarkGray;
                    break;
            }
            string MessageLog = string.Format("{0,-19} [{1,8}] {2}: {3}: {4}", DateTime.Now, lmsg.Severity, lmsg.Source, lmsg.Message, lmsg.Exception);
            Console.WriteLine(MessageLog);

            try
            {
                // Opened in append mode; each entry is followed by a blank line, as WriteLine adds
                // a break after the text's own NewLine. An IOException is ignored so a failed file
                // write does not stop the log call.
                using (StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "log.txt", true))
                {
                    sw.WriteLine(MessageLog + Environment.NewLine);
                }
            }
            catch (IOException)
            {
            }            

            Console.ForegroundColor = cc;
            return Task.CompletedTask;
        }
    }
}
