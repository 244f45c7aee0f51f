/*
 * Tests for the game session, the game state machine and awaiting web requests, each run on a
 * fresh engine from the shared test base. Session and state-manager objects are made as components
 * on new GameObjects, so a second session in the same test exercises the singleton rule. Session
 * events are static, so each handler added in a test is removed in a finally block; otherwise it
 * would keep firing in later tests. The web-request test runs a local HttpListener that answers
 * two requests in a fixed order: a held "pong", then a 500.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using BrasaVia.Core;
using BrasaVia.Network;
using BrasaVia.Player;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using State = BrasaVia.Core.GameStateManager.GameState;

namespace BrasaVia.Tests
{
    public class CoreTests : EngineTest
    {
        /// <summary>
        /// Each call makes a new object; while an earlier session lives, a second one is expected
        /// to be destroyed on the next frame.
        /// </summary>
        private static GameSession NewSession() => new GameObject("GameSession").AddComponent<GameSession>();
        private static GameStateManager NewStateManager() => new GameObject("GameStateManager").AddComponent<GameStateManager>();

        [Fact]
        public void Session_raises_its_events_and_the_first_copy_stays()
        {
            var session = NewSession();
            var seen = new List<string>();
            Action<long, long> xp = (p, n) => seen.Add($"xp {p}/{n}");
            Action<GameSession.LevelUpData> up = d => seen.Add($"up {d.ToLevel}");
            Action<int> level = l => seen.Add($"level {l}");
            Action<long> credits = c => seen.Add($"credits {c}");
            Action<float, float> hp = (c, m) => seen.Add($"hp {c}/{m}"), energy = (c, m) => seen.Add($"energy {c}/{m}");
            Action<int, int, int, int> resources = (a, b, c, d) => seen.Add($"res {a} {b} {c} {d}");
            // The events are static members, so these subscriptions outlive the session object and
            // must be undone in the finally block below.
            GameSession.OnXPChanged += xp; GameSession.OnLevelUp += up; GameSession.OnLevelChanged += level;
            GameSession.OnCreditsChanged += credits; GameSession.OnHPChanged += hp; GameSession.OnEnergyChanged += energy;
            GameSession.OnResourcesChanged += resources;
            try
            {
                // Expected trace: 300 XP at level 1 gives "xp 300/1000"; the -5 call adds no
                // entry, and Experience still reads 300 afterwards.
                session.AddExperience(300);
                session.AddExperience(-5);
                // A level-up is expected to raise level, credits (0 + 50 reward), the level-up
                // itself, then XP as 0 of the new 2000, in that order.
                session.NotifyLevelUp(new GameSession.LevelUpData { ToLevel = 2, RewardCredits = 50, XpToNextLevel = 2000 });
                // Credits are not clamped: 50 - 80 gives -30.
                session.AddCredits(-80);
                session.SetHP(10f, 4000f);
                session.SetEnergy(5f, 800f);
                session.SetResources(1, 2, 3, 4);
                Assert.Equal(new[] { "xp 300/1000", "level 2", "credits 50", "up 2", "xp 0/2000", "credits -30",
                    "hp 10/4000", "energy 5/800", "res 1 2 3 4" }, seen);
                Assert.Equal(300, session.Experience);

                seen.Clear();
                // Re-raises the current values without a level-up event; the XP event still
                // reports 0/2000 even though Experience reads 300.
                session.RefreshAllEvents();
                Assert.Equal(new[] { "xp 0/2000", "level 2", "credits -30", "hp 10/4000", "energy 5/800", "res 1 2 3 4" }, seen);

                var copy = NewSession();
                // One frame lets the pending Destroy of the copy take effect; the == test relies
                // on Unity's equality, which treats a destroyed object as null.
                EngineLoop.Tick(Game.FrameTime);
                Assert.True(copy == null);
                Assert.Same(session, GameSession.Instance);
            }
            finally
            {
                GameSession.OnXPChanged -= xp; GameSession.OnLevelUp -= up; GameSession.OnLevelChanged -= level;
                GameSession.OnCreditsChanged -= credits; GameSession.OnHPChanged -= hp; GameSession.OnEnergyChanged -= energy;
                GameSession.OnResourcesChanged -= resources;
            }
        }

        [Fact]
        public void Login_token_outlives_the_run_until_the_session_is_cleared()
        {
            // The saved token must survive EngineLoop.Reset, which stands for a restart of the
            // game.
            NewSession().SaveToken("tok-1");
            EngineLoop.Reset(); // a new run: the prefs file is read afresh
            var session = NewSession();
            Assert.Equal("tok-1", session.LoadSavedToken());
            session.ClearSession();
            EngineLoop.Reset();
            session = NewSession();
            Assert.Null(session.LoadSavedToken());
            // An empty token is expected to read back as no token at all.
            session.SaveToken("");
            Assert.Null(session.LoadSavedToken());
        }

        [Fact]
        public void Quest_items_and_gates()
        {
            var session = NewSession();
            // Counts add up per item name: 2 + 1 = 3.
            session.AddQuestItem("kristall", 2);
            session.AddQuestItem("kristall", 1);
            Assert.Equal(3, session.GetQuestItemCount("kristall"));
            // Removing more than is held fails and leaves the count unchanged.
            Assert.False(session.RemoveQuestItem("kristall", 4));
            Assert.Equal(3, session.GetQuestItemCount("kristall"));
            // Removing the exact count succeeds and deletes the key instead of keeping a zero
            // entry.
            Assert.True(session.RemoveQuestItem("kristall", 3));
            Assert.False(session.QuestItems.ContainsKey("kristall"));

            // -1 means no connection for that gate name.
            Assert.Equal(-1, session.GetTargetSector("Tor A"));
            // Two entries share the gate name; the inactive one (sector 4) is skipped and the
            // active one yields 5.
            session.SectorConnections.Add(new GameSession.SectorConnection { GateName = "Tor A", ToSector = 4, IsActive = false });
            session.SectorConnections.Add(new GameSession.SectorConnection { GateName = "Tor A", ToSector = 5, IsActive = true });
            Assert.Equal(5, session.GetTargetSector("Tor A"));
            Assert.Equal(-1, session.GetTargetSector("Tor B"));
        }

        [Fact]
        public void State_machine_walks_the_allowed_path_and_blocks_nested_transitions()
        {
            var gsm = NewStateManager();
            // From the initial state the machine refuses to jump straight to Playing.
            Assert.False(gsm.TransitionTo(State.Playing));
            // The one path walked here, one step at a time; each step must be accepted.
            foreach (var state in new[] { State.BootingCore, State.CoreReady, State.WaitingForLogin, State.Authenticating, State.Authenticated,
                         State.LoadingSector, State.SpawningObjects, State.InitializingSystems, State.Ready, State.Playing })
                Assert.True(gsm.TransitionTo(state));
            Assert.True(gsm.IsGameplayActive() && gsm.IsPlayerControlEnabled() && gsm.IsUIInteractive());
            // Pausing keeps gameplay and UI active but takes player control away.
            Assert.True(gsm.TransitionTo(State.Paused));
            Assert.True(gsm.IsGameplayActive() && gsm.IsUIInteractive());
            Assert.False(gsm.IsPlayerControlEnabled());

            // Starts true so that a false afterwards proves the handler ran and its nested call
            // was refused.
            bool nested = true;
            gsm.OnStateChanged += (from, to) => { if (to == State.Playing) nested = gsm.TransitionTo(State.Paused); };
            Assert.True(gsm.TransitionTo(State.Playing));
            Assert.False(nested);
            // The refused nested call leaves the outer transition's result in place: Paused to
            // Playing.
            Assert.Equal(State.Playing, gsm.CurrentState);
            Assert.Equal(State.Paused, gsm.PreviousState);

            // A handler that throws does not leave the machine stuck in its transition.
            Action<State, State> broken = (from, to) => throw new InvalidOperationException("Handler kaputt");
            gsm.OnStateChanged += broken;
            // The handler's exception reaches the caller of TransitionTo.
            Assert.Throws<InvalidOperationException>(() => gsm.TransitionTo(State.Paused));
            gsm.OnStateChanged -= broken;
            Assert.True(gsm.TransitionTo(State.Playing));
        }

        [Fact]
        public async Task State_machine_errors_lead_back_to_the_login_only()
        {
            var gsm = NewStateManager();
            // The async form runs the callback as part of the transition and reports success once
            // it completes.
            Assert.True(await gsm.TransitionToAsync(State.BootingCore, _ => Task.CompletedTask));
            // A throwing callback makes the call return false and moves the machine to Error,
            // keeping the exception message.
            Assert.False(await gsm.TransitionToAsync(State.CoreReady, _ => throw new InvalidOperationException("Core fehlt")));
            Assert.Equal(State.Error, gsm.CurrentState);
            Assert.Equal("Core fehlt", gsm.ErrorMessage);
            Assert.False(gsm.IsGameplayActive() || gsm.IsUIInteractive());
            // From Error, CoreReady is refused while WaitingForLogin is accepted.
            Assert.False(gsm.TransitionTo(State.CoreReady));
            Assert.True(gsm.TransitionTo(State.WaitingForLogin));

            // SetError forces Error from a normal state and replaces the message.
            gsm.SetError("Verbindung verloren");
            Assert.Equal(State.Error, gsm.CurrentState);
            Assert.Equal("Verbindung verloren", gsm.ErrorMessage);
        }

        [Fact]
        public async Task Awaiting_a_web_request_ends_when_it_is_done()
        {
            // The port is found free just before binding.
            string url = $"http://127.0.0.1:{FreePort()}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Holds the first response back so the test can show the await has not finished early.
            var answer = new TaskCompletionSource();
            // Serves exactly two requests, the held "ok" one and then one answered with status
            // 500.
            var server = Task.Run(async () =>
            {
                var ok = await listener.GetContextAsync();
                await answer.Task;
                await ok.Response.OutputStream.WriteAsync("pong"u8.ToArray());
                ok.Response.Close();
                var fail = await listener.GetContextAsync();
                fail.Response.StatusCode = 500;
                fail.Response.Close();
            });

            var request = UnityWebRequest.Get(url + "ok");
            var sending = request.SendWebRequestAsync();
            // After 300 ms with no response, the awaited send must still be pending.
            await Task.Delay(300);
            Assert.False(sending.IsCompleted);
            answer.SetResult();
            await sending;
            Assert.Equal((UnityWebRequest.Result.Success, 200L, "pong"), (request.result, request.responseCode, request.downloadHandler.text));

            var failing = UnityWebRequest.Get(url + "fail");
            await failing.SendWebRequestAsync();
            // An HTTP error status is reported as ProtocolError with its code.
            Assert.Equal((UnityWebRequest.Result.ProtocolError, 500L), (failing.result, failing.responseCode));
            // Both requests are served before the listener stops.
            await server;
            listener.Stop();

            // Nothing listens on this fresh port, so the send ends in ConnectionError.
            var refused = UnityWebRequest.Get($"http://127.0.0.1:{FreePort()}/");
            await refused.SendWebRequestAsync();
            Assert.Equal(UnityWebRequest.Result.ConnectionError, refused.result);
        }
    }
}
