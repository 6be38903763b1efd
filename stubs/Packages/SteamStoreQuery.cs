// Stand-in for the SteamStoreQuery package, which no registry serves: the members the bot
// calls, asking the Steam store's own search.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace SteamStoreQuery
{
    public class Listing
    {
        public string Name { get; set; }
        public double PriceUSD { get; set; }
        public string StoreLink { get; set; }
    }

    public static class Query
    {
        /// <summary>
        /// The store's search results for the text, in its order; prices come in cents.
        /// </summary>
        public static List<Listing> Search(string query)
        {
            using var http = new HttpClient();
            string json = http.GetStringAsync($"https://store.steampowered.com/api/storesearch/?term={Uri.EscapeDataString(query)}&cc=us&l=english").GetAwaiter().GetResult();
            var results = new List<Listing>();
            foreach (var item in JsonDocument.Parse(json).RootElement.GetProperty("items").EnumerateArray())
            {
                results.Add(new Listing
                {
                    Name = item.GetProperty("name").GetString(),
                    PriceUSD = item.TryGetProperty("price", out var price) ? price.GetProperty("final").GetInt32() / 100.0 : 0,
                    StoreLink = $"https://store.steampowered.com/app/{item.GetProperty("id").GetInt32()}/"
                });
            }
            return results;
        }
    }
}
