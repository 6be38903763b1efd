// Stand-in for the YoutubeSearch package, which no registry serves: the members the bot
// calls, handing on to YoutubeExplode's search.
using System.Collections.Generic;
using System.Linq;
using YoutubeExplode;
using YoutubeExplode.Search;

namespace YoutubeSearch
{
    public class VideoSearch
    {
        /// <summary>
        /// The videos found for the query, with their watch-page links, from the first
        /// <paramref name="querypages"/> batches of results.
        /// </summary>
        public List<VideoSearchResult> SearchQuery(string querystring, int querypages)
        {
            var found = new List<VideoSearchResult>();
            var batches = new YoutubeClient().Search.GetResultBatchesAsync(querystring, SearchFilter.Video).GetAsyncEnumerator();
            for (int page = 0; page < querypages && batches.MoveNextAsync().AsTask().GetAwaiter().GetResult(); page++)
            {
                found.AddRange(batches.Current.Items.OfType<VideoSearchResult>());
            }
            return found;
        }
    }
}
