// Stand-in for the game's chat server (not the server): a plain WebSocket relay written from ChatClient's
// side of the protocol. The token is taken as the player's name, where the real server reads the login
// token. Start: dotnet run --project stubs/ChatServer -- --urls http://127.0.0.1:5080
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

public static class ChatServer
{
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Main(string[] args) => Create(args).Run();

    /// <summary>The app with its WebSocket at /ws?token=NAME; the tests start it on a loopback port.</summary>
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var players = new ConcurrentDictionary<Player, bool>();
        int nextId = 0;
        app.UseWebSockets();
        app.Map("/ws", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            var player = new Player(await context.WebSockets.AcceptWebSocketAsync(), context.Request.Query["token"], Interlocked.Increment(ref nextId));
            players[player] = true;
            Console.WriteLine($"[ChatServer] {player.Name} verbunden (id {player.Id})");
            try
            {
                string text;
                while ((text = await player.ReceiveAsync()) != null)
                    await HandleAsync(player, JsonDocument.Parse(text).RootElement, players.Keys);
            }
            catch (Exception e) when (e is WebSocketException || e is JsonException) { Console.WriteLine($"[ChatServer] {player.Name}: {e.Message}"); }
            finally { players.TryRemove(player, out _); Console.WriteLine($"[ChatServer] {player.Name} getrennt"); }
        });
        return app;
    }

    private static async Task HandleAsync(Player from, JsonElement msg, ICollection<Player> players)
    {
        string Field(string key) => msg.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
        string channel = Field("channel"), content = Field("content");
        switch (Field("action"))
        {
            case "subscribe": lock (from.Channels) from.Channels.Add(channel); break;
            case "unsubscribe": lock (from.Channels) from.Channels.Remove(channel); break;
            case "send":
                foreach (var p in players.Where(p => { lock (p.Channels) return p.Channels.Contains(channel); }))
                    await p.SendAsync(Message(from, channel, content, false));
                break;
            case "whisper":
                string target = Field("target");
                var to = players.FirstOrDefault(p => p.Name == target);
                if (to == null)
                {
                    await from.SendAsync(new { type = "system", content = $"Spieler '{target}' ist nicht online." });
                    break;
                }
                await to.SendAsync(Message(from, "whisper", content, true));
                var sent = Message(from, "whisper:sent", content, true);
                sent["targetName"] = to.Name;
                await from.SendAsync(sent);
                break;
        }
    }

    private static Dictionary<string, object> Message(Player from, string channel, string content, bool whisper) => new Dictionary<string, object>
    {
        ["type"] = "message", ["channel"] = channel, ["senderId"] = from.Id, ["senderName"] = from.Name,
        ["content"] = content, ["timestamp"] = DateTime.UtcNow.ToString("o"), ["isWhisper"] = whisper,
    };

    private sealed class Player
    {
        private readonly WebSocket _socket;
        private readonly SemaphoreSlim _sending = new SemaphoreSlim(1);
        public readonly string Name;
        public readonly int Id;
        public readonly HashSet<string> Channels = new HashSet<string>();

        public Player(WebSocket socket, string name, int id) { _socket = socket; Name = name; Id = id; }

        /// <summary>The next text message, or null once the socket closes.</summary>
        public async Task<string> ReceiveAsync()
        {
            var buffer = new byte[8192];
            using var text = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                text.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            return Encoding.UTF8.GetString(text.ToArray());
        }

        public async Task SendAsync(object message)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(message, Json);
            await _sending.WaitAsync();
            try { if (_socket.State == WebSocketState.Open) await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (WebSocketException) { }
            finally { _sending.Release(); }
        }
    }
}
