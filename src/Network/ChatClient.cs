// WebSocket-Client für den Chat-Server
// Connect → Receive-Loop → Events

using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace BrasaVia.Network
{
    /// <summary>
    /// Keeps one WebSocket to the chat server and turns incoming JSON into ChatMessageData that
    /// listeners receive from Update; only one instance survives, reachable through Instance.
    /// </summary>
    public class ChatClient : MonoBehaviour
    {
        /// <summary>
        /// Replaced on every ConnectAsync and set to null by Disconnect; IsConnected and every send
        /// read whichever socket is current at that moment.
        /// </summary>
        private ClientWebSocket _ws;
        /// <summary>
        /// Cancels the receive and keep-alive loops of the current connection; the receive loop
        /// also compares it with its own copy to tell whether a reconnect has happened.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Filled by ParseIncoming and by the receive loop's disconnect marker, and drained only in
        /// Update.
        /// </summary>
        private readonly ConcurrentQueue<ChatMessageData> _incoming = new ConcurrentQueue<ChatMessageData>();
        public static ChatClient Instance { get; private set; }
        /// <summary>
        /// Read from PlayerPrefs on each access, so a changed value takes effect on the next
        /// connect; ConnectAsync appends ?token= directly, so the stored URL is expected to carry
        /// no query string of its own.
        /// </summary>
        private static string ChatUrl => PlayerPrefs.GetString("sc_chat_url", "wss://chat.gamehost.example/ws");
        public event Action<ChatMessageData> OnMessageReceived;
        public event Action OnConnected;
        public event Action OnDisconnected;

        /// <summary>Echte Verbindung zum Server — nicht nur lokales IsOpen.</summary>
        public bool IsConnected => _ws != null && _ws.State == WebSocketState.Open;

        private void Awake()
        {
            // A second ChatClient destroys its own GameObject; its OnDestroy then disconnects only
            // its own empty fields and leaves Instance alone.
            if (Instance != null) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        // Empfangene Nachrichten aus dem ReceiveLoop-Thread (ConcurrentQueue) und
        // aufs Unity-Mainthread-gebundene Events dispatchen.
        private void Update()
        {
            // Listeners of OnMessageReceived also get the disconnect marker, an otherwise empty
            // message, right before OnDisconnected fires.
            while (_incoming.TryDequeue(out ChatMessageData msg))
            {
                OnMessageReceived?.Invoke(msg);
                if (msg.IsSystemDisconnect) OnDisconnected?.Invoke();
            }
        }
        private void OnDestroy() { Disconnect(); if (Instance == this) Instance = null; }
        /// <summary>Verbindet zum Chat-Server (ws://...?token=api_jwt).</summary>
        public async Task ConnectAsync(string token)
        {
            // Drops any earlier connection first; the new token source is assigned before the old
            // receive loop resumes, so that loop sees a different _cts and posts no disconnect
            // marker.
            Disconnect();
            _cts = new CancellationTokenSource();
            _ws  = new ClientWebSocket();

            try
            {
                // The token is percent-encoded, so a+b= is sent as a%2Bb%3D; a null token throws
                // here and ends in the catch block like a failed connect.
                Uri uri = new Uri($"{ChatUrl}?token={Uri.EscapeDataString(token)}");
                Debug.Log($"[ChatClient] Verbinde zu {ChatUrl}");
                await _ws.ConnectAsync(uri, _cts.Token);
                Debug.Log("[ChatClient] Verbunden.");
                OnConnected?.Invoke();
                _ = ReceiveLoopAsync();
                // Periodischer Ping: Cloudflare killt idle WebSockets nach ~100s stillschweigend
                _ = KeepAliveLoopAsync(_cts.Token);
            }
            catch (Exception e)
            {
                Debug.LogError($"[ChatClient] Verbindung fehlgeschlagen: {e.Message}");
                // Raised directly because no receive loop was started to post the marker; _ws and
                // _cts stay set, but IsConnected is false since the socket is not open.
                OnDisconnected?.Invoke();
            }
        }

        /// <summary>
        /// Raises no event itself; the cancelled receive loop finds _cts null and posts the marker,
        /// which Update turns into OnDisconnected.
        /// </summary>
        public void Disconnect()
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            _ws?.Dispose();
            _ws = null;
        }

        public Task SendMessageAsync(string channel, string content)
            => SendRawAsync("send", channel, content);

        /// <summary>Direktnachricht an einen Spieler (target = Spielername im Chat-Server).</summary>
        public Task SendWhisperAsync(string targetName, string content)
        {
            // Returns an already finished task when no socket is open, so nothing is queued for
            // later.
            if (!IsConnected || _cts == null) return Task.CompletedTask;
            // Esc adds the quotes, so target abc and content hi give
            // {"action":"whisper","target":"abc","content":"hi"}.
            string payload = "{\"action\":\"whisper\",\"target\":" + Esc(targetName) + ",\"content\":" + Esc(content) + "}";
            return SendPayloadAsync(payload);
        }
        public Task SubscribeAsync(string channel)
            => SendRawAsync("subscribe", channel);

        public Task UnsubscribeAsync(string channel)
            => SendRawAsync("unsubscribe", channel);

        private Task SendRawAsync(string action, string channel, string content = "")
        {
            if (!IsConnected || _cts == null) return Task.CompletedTask;
            // Every action uses this one shape; subscribe and unsubscribe send an empty content,
            // and ping also sends an empty channel.
            string payload = "{\"action\":" + Esc(action) + ",\"channel\":" + Esc(channel) + ",\"content\":" + Esc(content) + "}";
            return SendPayloadAsync(payload);
        }
        /// <summary>
        /// Errors are logged and swallowed, so the returned task completes without a fault.
        /// </summary>
        private async Task SendPayloadAsync(string payload)
        {
            if (!IsConnected || _cts == null) return;
            try
            {
                byte[] buf = Encoding.UTF8.GetBytes(payload);
                await _ws.SendAsync(new ArraySegment<byte>(buf), WebSocketMessageType.Text, true, _cts.Token);
            }
            catch (Exception e) { Debug.LogWarning($"[ChatClient] SendRaw fehler: {e.Message}"); }
        }
        /// <summary>
        /// Sends a ping action every 30 seconds while the socket stays open; cancelling the token
        /// makes Task.Delay throw OperationCanceledException, which ends the loop.
        /// </summary>
        private async Task KeepAliveLoopAsync(CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested && IsConnected)
                {
                    await Task.Delay(System.TimeSpan.FromSeconds(30), ct);
                    if (ct.IsCancellationRequested || !IsConnected) break;
                    await SendRawAsync("ping", "");
                }
            }
            catch (OperationCanceledException) { /* Disconnect */ }
        }
        /// <summary>
        /// Escapes the backslash before the quote so the backslashes it adds are not doubled again:
        /// a"b becomes "a\"b"; other control characters pass through unchanged.
        /// </summary>
        private static string Esc(string s)
            => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\"";

        private async Task ReceiveLoopAsync()
        {
            // Keeps its own socket and token source, so a reconnect cannot hand it the new ones.
            ClientWebSocket ws = _ws;
            CancellationTokenSource cts = _cts;
            byte[] buf = new byte[8192];
            // A message larger than buf arrives in several parts; they are joined until
            // EndOfMessage.
            var message = new System.IO.MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open && !cts.IsCancellationRequested)
                {
                    // Each read takes at most 8192 bytes; a 20000-byte message arrives as 8192,
                    // 8192 and 3616 bytes and is decoded only after the last part.
                    WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    // Binary frames are skipped without touching the buffered text.
                    if (result.MessageType != WebSocketMessageType.Text) continue;

                    message.Write(buf, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    // GetBuffer returns the stream's internal array, which can be longer than the
                    // data, so only Length bytes are decoded; SetLength(0) then lets the next
                    // message reuse the stream.
                    string json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    ParseIncoming(json);
                }
            }
            catch (OperationCanceledException) { /* Disconnect */ }
            catch (Exception e) { Debug.LogWarning($"[ChatClient] Receive-Schleife beendet: {e.Message}"); }

            Debug.Log("[ChatClient] Getrennt.");
            // Enqueued after every loop exit (Close frame, cancellation or error), so
            // OnDisconnected reaches listeners through Update; not when a reconnect has already
            // replaced this loop's connection.
            if (_cts == null || _cts == cts)
                _incoming.Enqueue(new ChatMessageData { IsSystemDisconnect = true });
        }

        /// <summary>
        /// Static, so it writes into whichever instance is current; messages that arrive while
        /// Instance is null are dropped.
        /// </summary>
        private static void ParseIncoming(string json)
        {
            if (Instance == null) return;
            try
            {
                // Einfacher manueller Parse — kein JsonUtility für Bool/Object-Abbildung
                string type = GetJsonString(json, "type");

                // A message whose type is neither message nor system, or that has no type, is
                // ignored.
                if (type == "message")
                {
                    Instance._incoming.Enqueue(new ChatMessageData
                    {
                        Channel     = GetJsonString(json, "channel"),
                        SenderId    = GetJsonInt(json,    "senderId"),
                        SenderName  = GetJsonString(json, "senderName"),
                        Content     = GetJsonString(json, "content"),
                        Timestamp   = GetJsonString(json, "timestamp"),
                        IsWhisper   = GetJsonBool(json,   "isWhisper"),
                        TargetName  = GetJsonString(json, "targetName"),
                    });
                }
                else if (type == "system")
                {
                    // System notices keep only their content; the channel is fixed to system and
                    // the sender to System.
                    Instance._incoming.Enqueue(new ChatMessageData
                    {
                        Channel    = "system",
                        SenderName = "System",
                        Content    = GetJsonString(json, "content"),
                        IsSystem   = true,
                    });
                }
            }
            catch (Exception e) { Debug.LogWarning($"[ChatClient] JSON parse fehler: {e.Message}"); }
        }

        /// <summary>
        /// Returns the first string value found for key anywhere in the text, nested objects
        /// included; a missing key or a non-string value such as null or a number gives an empty
        /// string, and only \\, \", \n and \r are unescaped.
        /// </summary>
        private static string GetJsonString(string json, string key)
        {
            var match = System.Text.RegularExpressions.Regex.Match(
                json, $"\"{System.Text.RegularExpressions.Regex.Escape(key)}\"\\s*:\\s*\"((?:[^\\\\\"]|\\\\.)*)\"");
            // One pass, so an escaped backslash followed by n stays a backslash and an n.
            return match.Success ? System.Text.RegularExpressions.Regex.Replace(match.Groups[1].Value, "\\\\([\\\\\"nr])",
                m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value) : "";
        }

        /// <summary>
        /// Reads the first integer after key: a missing key gives 0, 12.5 gives 12, and a value
        /// beyond int range fails TryParse and gives 0.
        /// </summary>
        private static int GetJsonInt(string json, string key)
        {
            var match = System.Text.RegularExpressions.Regex.Match(
                json, $"\"{System.Text.RegularExpressions.Regex.Escape(key)}\"\\s*:\\s*(-?\\d+)");
            return match.Success && int.TryParse(match.Groups[1].Value, out int val) ? val : 0;
        }

        /// <summary>
        /// Only an unquoted true gives true; false, a missing key or a quoted "true" give false.
        /// </summary>
        private static bool GetJsonBool(string json, string key)
        {
            var match = System.Text.RegularExpressions.Regex.Match(
                json, $"\"{System.Text.RegularExpressions.Regex.Escape(key)}\"\\s*:\\s*(true|false)");
            return match.Success && match.Groups[1].Value == "true";
        }
    }

    /// <summary>
    /// Plain data carrier whose string properties default to empty, so unset fields are never null.
    /// </summary>
    public class ChatMessageData
    {
        public string Channel     { get; set; } = "";
        public int    SenderId    { get; set; }
        public string SenderName  { get; set; } = "";
        public string Content     { get; set; } = "";
        public string Timestamp   { get; set; } = "";
        public bool   IsWhisper   { get; set; }
        public string TargetName  { get; set; } = "";
        public bool   IsSystem    { get; set; }
        /// <summary>
        /// Set only on the marker that the receive loop enqueues when the connection ends.
        /// </summary>
        public bool   IsSystemDisconnect { get; set; }
    }
}
