/*
 * Small utility commands: a ping reply, a Steam store lookup showing the first result, a die roll,
 * the caller's user and guild IDs, and the contents of a text file. TerraService supplies the
 * roll's random numbers from the cryptographic generator and is shared as a singleton.
 */
using System;
using System.Collections.Generic;
using Discord;
using Discord.Commands;
using System.Security.Cryptography;
using SteamStoreQuery;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Discord.Audio;
using Discord.WebSocket;

namespace Sydabex
{
    public class TerraModule : ModuleBase<ICommandContext>
    {
        private readonly TerraService _service;

        public TerraModule(TerraService service)
        {
            _service = service;
           
        }
        

        [Command("ping")]
        public async Task PingCmd ()
        {
            await ReplyAsync("Pong!");
        }
        [Command("steam")]
        public async Task SteamCmd([Remainder] string text)
        {
            // An empty result list makes results[0] throw ArgumentOutOfRangeException, which
            // becomes the not-found reply.
            List<Listing> results = Query.Search(text);
            try
            {
                await ReplyAsync($"The first result is {results[0].Name}, and it costs ${results[0].PriceUSD}. You can find it here: {results[0].StoreLink}");
            }
            catch (ArgumentOutOfRangeException)
            {
                await ReplyAsync("I couldn't find what you're asking for.");
            }
        }
        [Command("r")]
        public async Task RollCmd([Remainder] string text)
        {
            // Zero, negative or non-numeric input gets the prompt instead.
            if (int.TryParse(text, out int rollmax) && rollmax > 0)
            {
                int random = _service.GetRand();
                // Negative values fold onto 0..int.MaxValue; -(random + 1) keeps int.MinValue in range.
                if (random < 0)
                {
                    random = -(random + 1);
                }
                // Integer division: with rollmax 6 the divisor is 357913942, so 0 to 2147483647
                // maps to 0..5, giving rolls 1 to 6.
                double rolled = random / (int.MaxValue / rollmax + 1L);
                int roll = System.Convert.ToInt32(rolled + 1);
                await ReplyAsync($"Your Roll is {roll}");
            }
            else
            {
                await ReplyAsync("Please Enter a Number");
            }
        }
        [Command("ID")]
        public async Task IDCmd()
        {
            await ReplyAsync($"Your ID is {Context.User.Id}");
        }
        [Command("GUILD")]
        public async Task GUILDCmd()
        {
            await ReplyAsync($"Your Guild ID is {Context.Guild.Id}");
        }
        [Command("Sydabex")]
        public async Task TerraCmd()
        {
            // The path is relative, so the file is read from the process's working directory,
            // unlike the other files found beside the entry assembly.
            var content = String.Join(Environment.NewLine, File.ReadAllLines(@"sydabex.txt"));
            await ReplyAsync($"```{content}```");
        }
       
    }
    public class TerraService
    {
        public int GetRand()
        {
            // Four random bytes cover the whole int range, negatives included, which RollCmd folds
            // back to non-negative.
            using var provider = new RNGCryptoServiceProvider();
            var bytes = new byte[4];
            provider.GetBytes(bytes);
            return BitConverter.ToInt32(bytes, 0);
            
        }
    }
}
