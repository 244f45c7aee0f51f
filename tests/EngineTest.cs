/*
 * Base class for the engine tests: each test starts from a reset engine loop, an absent prefs file
 * and a chat URL pointing at a chat server started once per test run. Because the engine is
 * static, parallel test execution is switched off for the whole assembly. Helpers pump frames,
 * wait for a condition with a 10 s limit, look up objects and their texts, and pick free ports.
 * OtherPlayer is a second chat client whose blocking calls keep pumping game frames, so game-side
 * code on the frame loop can answer while the test thread waits.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrasaVia.Player;
using TMPro;
using UnityEngine;
using Xunit;

// The engine stand-in is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrasaVia.Tests
{
    /// <summary>Each test starts on a fresh engine with no prefs file and the chat pointed at the chat stand-in.</summary>
    public abstract class EngineTest : IDisposable
    {
        private static readonly Lazy<string> ChatUrl = new Lazy<string>(() =>
        {
            var app = ChatServer.Create(new[] { "--urls", "http://127.0.0.1:0" });
            // The Lazy factory is synchronous, so it blocks until the server is listening and its
            // URL is known.
            app.StartAsync().GetAwaiter().GetResult();
            return app.Urls.First().Replace("http://", "ws://") + "/ws";
        });

        protected EngineTest()
        {
            // Clears engine state left by any earlier test before the prefs file is removed and
            // the chat URL is written.
            EngineLoop.Reset();
            File.Delete("PlayerPrefs.json");
            // Written after the reset, so the fresh prefs carry the chat server address for code
            // that reads it.
            PlayerPrefs.SetString("sc_chat_url", ChatUrl.Value);
        }

        /// <summary>
        /// Resets again after the test, so no objects or static state carry into the next one.
        /// </summary>
        public void Dispose() => EngineLoop.Reset();

        /// <summary>
        /// Reads the session file anew on each access; tests pass it to Game.BuildScene.
        /// </summary>
        protected static string Session => File.ReadAllText("session.json");
        protected static string Url => ChatUrl.Value;

        /// <summary>
        /// Runs exactly n frames; zero or a negative n runs none.
        /// </summary>
        protected static void Frames(int n) { while (n-- > 0) Game.Frame(); }

        /// <summary>Runs frames until done, for at most 10 s.</summary>
        protected static void Until(Func<bool> done, string what)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!done())
            {
                // Fails the test with the given label once the 10 s deadline passes.
                Assert.True(DateTime.UtcNow < end, "Zeit abgelaufen: " + what);
                Game.Frame();
                // The short sleep gives background socket and task work time to progress between
                // frames.
                Thread.Sleep(2);
            }
        }

        protected static T Find<T>(string name) => GameObject.Find(name).GetComponent<T>();
        protected static string Text(string name) => Find<TMP_Text>(name).text;

        /// <summary>The first text of each active child of the container.</summary>
        protected static string[] Texts(string container) =>
            GameObject.Find(container).transform.Cast<Transform>().Where(t => t.gameObject.activeSelf)
                .Select(t => t.GetComponentInChildren<TMP_Text>()?.text).ToArray();

        /// <summary>
        /// Binds to port 0 so the OS assigns a free port, reads it and releases it for the caller.
        /// </summary>
        protected static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Another player: a plain WebSocket client of the chat stand-in.</summary>
        protected sealed class OtherPlayer : IDisposable
        {
            private readonly ClientWebSocket _ws = new ClientWebSocket();
            /// <summary>
            /// The name goes in as the token query value; the constructor blocks, pumping frames,
            /// until connected.
            /// </summary>
            public OtherPlayer(string name) => Wait(_ws.ConnectAsync(new Uri($"{Url}?token={name}"), CancellationToken.None));
            public void Send(string json) => Wait(_ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None));

            /// <summary>Reads messages, the frames going on meanwhile, until one matches.</summary>
            public JsonElement Expect(Func<JsonElement, bool> match)
            {
                // Each message is parsed from the bytes of one receive into this buffer.
                var buffer = new byte[8192];
                while (true)
                {
                    // Every receive gets its own 10 s cancellation.
                    var receive = _ws.ReceiveAsync(buffer, new CancellationTokenSource(10000).Token);
                    Wait(receive);
                    var msg = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, receive.Result.Count)).RootElement;
                    // Messages that do not match are dropped, and reading goes on.
                    if (match(msg)) return msg;
                }
            }

            private static void Wait(Task task)
            {
                // Pumps game frames while waiting, so game code on the frame loop can take part in
                // the exchange.
                Until(() => task.IsCompleted, "Antwort des Chat-Servers");
                // Rethrows the task's own exception, not an AggregateException, if it failed.
                task.GetAwaiter().GetResult();
            }

            public void Dispose() => _ws.Dispose();
        }
    }
}
