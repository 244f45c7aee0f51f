/*
 * Tests the chat window end to end. Each test builds a scene through Game, acts through text
 * commands such as click, type, session and state, steps frames, and reads the rows of the Content
 * list. Messages reach the client either over a live connection, where an OtherPlayer sends raw
 * action JSON and Expect returns a matching message, or through Deliver, which hands JSON straight
 * to the client's private parser. The asserts compare against the German texts the window shows,
 * so rewording those texts breaks the tests.
 */
using System.Linq;
using System.Reflection;
using BrasaVia.Network;
using BrasaVia.Player;
using BrasaVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BrasaVia.Tests
{
    public class ChatTests : EngineTest
    {
        /// <summary>
        /// Runs one frame after the click before reading, so the rows read belong to the tab just
        /// chosen.
        /// </summary>
        private static string[] Tab(string tab)
        {
            Game.Execute("click " + tab);
            Frames(1);
            return Texts("Content");
        }

        private static string Say(string text)
        {
            Game.Execute("type " + text);
            Frames(1);
            return Texts("Content").Last();
        }

        private static void StartConnected(string session = null)
        {
            Game.BuildScene(session ?? Session);
            Until(() => Text("Status") == "Verbunden [OK]", "Chat verbunden");
        }

        // What the socket hands over, through the client's own parsing and its Update.
        private static void Deliver(string json)
        {
            // GetMethod returns null if ParseIncoming is renamed or made non-static, and Invoke on
            // that null then throws NullReferenceException.
            typeof(ChatClient).GetMethod("ParseIncoming", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { json });
            Frames(1);
        }

        /// <summary>
        /// Channel and content go in unescaped, so they must hold no quotes or backslashes;
        /// Message("clan:c1", "an Clan") yields a message from Ava with id 3 and isWhisper false.
        /// </summary>
        private static string Message(string channel, string content, bool whisper = false) =>
            $"{{\"type\":\"message\",\"channel\":\"{channel}\",\"senderId\":3,\"senderName\":\"Ava\",\"content\":\"{content}\",\"isWhisper\":{(whisper ? "true" : "false")}}}";

        [Fact]
        public void Players_talk_in_their_sector_and_whisper()
        {
            StartConnected();
            using var rolf = new OtherPlayer("Rolf");
            rolf.Send("{\"action\":\"subscribe\",\"channel\":\"sector:alpha-prime\"}");
            rolf.Send("{\"action\":\"send\",\"channel\":\"sector:alpha-prime\",\"content\":\"bin da\"}");
            // Rolf seeing his own line come back shows his subscription works before Kira types.
            rolf.Expect(m => m.GetProperty("content").GetString() == "bin da");

            Game.Execute("click TabSystem");
            Game.Execute("type hallo");
            // Typing in the SYSTEM tab sends to Rolf's sector channel, and the echo shows Kira's
            // name closed by a colour tag.
            Until(() => Texts("Content").Any(t => t.EndsWith("Kira</color>: hallo")), "Echo im SYSTEM-Tab");
            rolf.Expect(m => m.GetProperty("channel").GetString() == "sector:alpha-prime" && m.GetProperty("content").GetString() == "hallo");

            rolf.Send("{\"action\":\"whisper\",\"target\":\"Kira\",\"content\":\"psst\"}");
            Until(() => Texts("Content").Any(t => t.Contains("← Flüster von Rolf") && t.EndsWith(": psst")), "Flüstern von Rolf");
            Game.Execute("type /r danke");
            var reply = rolf.Expect(m => m.GetProperty("isWhisper").GetBoolean() && m.GetProperty("channel").GetString() == "whisper");
            Assert.Equal(("Kira", "danke"), (reply.GetProperty("senderName").GetString(), reply.GetProperty("content").GetString()));

            // A new sector key takes effect when the state enters Playing.
            Game.Execute("session {\"CurrentSectorKey\":\"beta\"}");
            Game.Execute("state Paused");
            Game.Execute("state Playing");
            Frames(1);
            Assert.Contains(Texts("Content"), t => t.Contains("Sektor-Chat: beta"));
            rolf.Send("{\"action\":\"subscribe\",\"channel\":\"sector:beta\"}");
            rolf.Send("{\"action\":\"send\",\"channel\":\"sector:beta\",\"content\":\"auch da\"}");
            rolf.Expect(m => m.GetProperty("content").GetString() == "auch da");
            Game.Execute("type hier beta");
            rolf.Expect(m => m.GetProperty("channel").GetString() == "sector:beta" && m.GetProperty("content").GetString() == "hier beta");
        }

        [Fact]
        public void Messages_go_to_their_tabs_and_all_into_the_logbook()
        {
            Game.BuildScene("{}");
            Frames(1);
            var chat = Find<ChatWindow>("Chat");
            Assert.False(Find<Button>("TabGruppe").interactable);
            chat.SetSquadronChannel("g1");
            chat.SetClanChannel("c1");
            Assert.True(Find<Button>("TabGruppe").interactable && Find<Button>("TabClan").interactable);

            Deliver(Message("faction:2", "an Fraktion"));
            Deliver(Message("sector:alpha-prime", "an Sektor"));
            Deliver(Message("group:g1", "an Gruppe"));
            Deliver(Message("clan:c1", "an Clan"));
            Deliver(Message("whisper", "geflüstert", true));
            Deliver(Message("handel", "an Handel"));
            Deliver("{\"type\":\"system\",\"content\":\"Wartung\"}");
            string[] all = { "an Fraktion", "an Sektor", "an Gruppe", "an Clan", "geflüstert", "an Handel", "Wartung" };
            // Shown filters all in its own order, so each Equal below checks which messages a tab
            // holds, not the order of its rows.
            string[] Shown(string tab) => all.Where(c => Tab(tab).Any(t => t.Contains(c))).ToArray();

            Assert.Equal(new[] { "an Fraktion", "geflüstert" }, Shown("TabGlobal"));
            // Whispers show in both GLOBAL and SYSTEM, and the handel channel and the system
            // notice also land in SYSTEM.
            Assert.Equal(new[] { "an Sektor", "geflüstert", "an Handel", "Wartung" }, Shown("TabSystem"));
            Assert.Equal(new[] { "an Gruppe" }, Shown("TabGruppe"));
            Assert.Equal(new[] { "an Clan" }, Shown("TabClan"));
            Assert.All(all, c => Assert.Single(Tab("TabLogbuch"), t => t.Contains(c)));
            Assert.Contains("[Global]", Tab("TabLogbuch").Single(t => t.Contains("an Fraktion")));
        }

        [Fact]
        public void Commands_and_bad_input_get_notices()
        {
            StartConnected();
            Assert.Contains("Benutzung: /w", Say("/w Rolf"));
            Assert.Contains("Niemand hat dir bisher geflüstert.", Say("/r hallo"));
            Assert.Contains("Unbekannter Befehl '/xyz'", Say("/xyz"));
            Assert.Contains("Chat-Hilfe", Say("/help"));
            Game.Execute("type /w Niemand hallo");
            // The answer for an unknown whisper target comes from the server, so this waits with
            // Until rather than stepping one frame.
            Until(() => Tab("TabSystem").Last().Contains("Spieler 'Niemand' ist nicht online."), "Antwort des Servers im SYSTEM-Tab");
            // Switching back to GLOBAL makes the next plain text go to the faction channel, which
            // FactionId 0 then refuses.
            Tab("TabGlobal");

            Game.Execute("session {\"FactionId\":0}");
            Assert.Contains("Keine Fraktion — GLOBAL nicht verfügbar.", Say("hallo"));
            Tab("TabLogbuch");
            Assert.Contains("Das Logbuch ist nur Anzeige", Say("hallo"));
            Game.Execute("type /clear");
            Frames(1);
            // /clear leaves the current tab, here the logbook, with no rows.
            Assert.Empty(Texts("Content"));
        }

        [Fact]
        public void Without_a_connection_nothing_is_sent_and_the_text_stays()
        {
            // Points the chat URL at a free loopback port, so the client has no server to reach
            // and the status ends on the disconnected text.
            PlayerPrefs.SetString("sc_chat_url", $"ws://127.0.0.1:{FreePort()}/ws");
            Game.BuildScene(Session);
            Until(() => Text("Status") == "Getrennt …", "Verbindung gescheitert");
            Assert.Contains("Nicht verbunden.", Say("hallo"));
            Assert.Equal("hallo", Find<TMP_InputField>("MessageInput").text);
        }

        [Fact]
        public void Each_tab_keeps_only_the_newest_messages()
        {
            Game.BuildScene("{}");
            Frames(1);
            Find<ChatWindow>("Chat").maxHistoryPerTab = 3;
            for (int i = 1; i <= 5; i++) Deliver(Message("sector:alpha-prime", "Nachricht " + i));
            // Each row ends with its content, and "Nachricht 3" is 11 characters, so the substring
            // keeps just that tail.
            Assert.Equal(new[] { "Nachricht 3", "Nachricht 4", "Nachricht 5" }, Tab("TabSystem").Select(t => t.Substring(t.Length - 11)));
        }

        [Fact]
        public void Player_text_is_shown_as_sent_without_rich_text()
        {
            Game.BuildScene("{}");
            Frames(1);
            Game.Execute("click TabSystem");
            // The JSON decodes to a sender of <i>Eve and content with bold tags, quoted words, a
            // real newline and a backslash in C:\neu.
            Deliver(@"{""type"":""message"",""channel"":""sector:alpha-prime"",""senderName"":""<i>Eve"",""content"":""<b>fett</b> \""zitiert\""\nC:\\neu""}");
            var row = Texts("Content").Last();
            // A zero-width space after each < keeps tags from being read as rich text, while
            // quotes, newline and backslash pass through unchanged.
            Assert.Contains("<\u200Bi>Eve", row);
            Assert.EndsWith(": <\u200Bb>fett<\u200B/b> \"zitiert\"\nC:\\neu", row);
        }
    }
}
