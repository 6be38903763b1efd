// Stand-in for the WS4Net provider package of Discord.Net 1.x, which no registry serves:
// the one member the bot calls, handing on to Discord.Net's own WebSocket provider.
using Discord.Net.WebSockets;

namespace Discord.Net.Providers.WS4Net
{
    public static class WS4NetProvider
    {
        public static readonly WebSocketProvider Instance = DefaultWebSocketProvider.Instance;
    }
}
