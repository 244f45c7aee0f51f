/*
 * Tests for the quest tracker and the quest panel, built from the shared session file. The
 * "session" command replaces the current quests, "objective" places or removes a highlight frame
 * and hint over a named object, and "click" selects a panel row. Tracker entries are read as title
 * plus progress text when shown, and row colours as the background multiplied by the button's
 * normal tint, the colour actually drawn.
 */
using System.Linq;
using BrasaVia.Player;
using BrasaVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BrasaVia.Tests
{
    public class QuestTests : EngineTest
    {
        // Title and, where shown, progress of each tracker entry.
        private static string[] Entries() =>
            GameObject.Find("Entries").transform.Cast<Transform>()
                .Select(e => e.Find("Title").GetComponent<TMP_Text>().text
                    + (e.Find("Progress").gameObject.activeSelf ? " " + e.Find("Progress").GetComponent<TMP_Text>().text : "")).ToArray();

        // The row as drawn: its background tinted by the normal colour of its button.
        private static string RowColor(string list, int row)
        {
            // Rows are taken in child order, so index 0 is the top row of the list.
            var go = GameObject.Find(list).transform.Cast<Transform>().ElementAt(row);
            Color bg = go.GetComponent<Image>().color, tint = go.GetComponent<Button>().colors.normalColor;
            // Channel-wise product, e.g. a white tint leaves the background colour unchanged.
            return ColorUtility.ToHtmlStringRGB(new Color(bg.r * tint.r, bg.g * tint.g, bg.b * tint.b));
        }

        [Fact]
        public void Tracker_follows_the_session_and_highlights_objectives()
        {
            Game.BuildScene(Session);
            // Enough frames for the tracker to refresh from the session.
            Frames(31);
            // Completed quests show only their title; open ones add "current / required".
            Assert.Equal(new[] { "Erster Flug 1 / 3", "Erz für die Station 4 / 10", "Willkommen an Bord" }, Entries());
            // Limits the tracker to two entries; the replacement session below brings a single
            // quest.
            Find<QuestTrackerUI>("QuestTracker").maxVisibleQuests = 2;
            Game.Execute("session {\"CurrentQuests\":[{\"Title\":\"Neu\",\"CurrentProgress\":2,\"RequiredProgress\":5}]}");
            Frames(31);
            Assert.Equal(new[] { "Neu 2 / 5" }, Entries());

            // Places the target at a known position so the highlight frame can be checked against
            // it.
            GameObject.Find("TabClan").transform.position = new Vector3(40f, 10f, 0f);
            Game.Execute("objective TabClan Hier schreibt dein Clan");
            // Compared as strings, so tiny float differences below the printed precision do not
            // fail the test.
            Assert.Equal(new Vector3(40f, 10f, 0f).ToString(), GameObject.Find("HighlightFrame").transform.position.ToString());
            Assert.Equal("Hier schreibt dein Clan", Text("HintLabel"));
            // With no arguments, the frame and hint label are both removed.
            Game.Execute("objective");
            Assert.Null(GameObject.Find("HighlightFrame"));
            Assert.Null(GameObject.Find("HintLabel"));
            // An unknown target name creates no highlight.
            Game.Execute("objective Unbekannt Text");
            Assert.Null(GameObject.Find("HighlightFrame"));
        }

        [Fact]
        public void Panel_lists_the_quests_and_shows_the_selected_one()
        {
            Game.BuildScene(Session);
            Frames(1);
            // Tab counts in brackets: 2 active, 3 in all, 1 completed.
            Assert.Equal(new[] { "(2)", "(3)", "(1)" }, new[] { "AktivCount", "AlleCount", "AbgeschlossenCount" }.Select(Text));
            Assert.Equal(new[] { "Erster Flug", "Erz für die Station" }, Texts("Aktiv"));
            Assert.Equal(new[] { "Willkommen an Bord" }, Texts("Abgeschlossen"));
            // No detail view exists until a row is selected.
            Assert.Null(GameObject.Find("Detail"));

            Game.Execute("click Row_first_flight");
            Assert.Null(GameObject.Find("EmptyHint"));
            // Done objectives are green with "[OK]", open ones grey with a circle, one per line.
            Assert.Equal("<color=#44FF44>[OK] Vom Hangar starten</color>\n<color=#AAAAAA>○  Asteroidenfeld erreichen</color>", Text("DetailObjectives"));
            // One of three objectives done: the text reads "1 / 3" and the slider 1/3.
            Assert.Equal(("1 / 3", 1f / 3f), (Text("DetailProgress"), Find<Slider>("DetailProgressBar").value));
            Frames(61); // the panel rebuilds its rows every 2 s
            // The selected quest keeps its highlight colour after the rebuild, in the active list
            // and in the all list; other rows get the plain colour.
            Assert.Equal(new[] { "2E61A6", "141A26", "2E61A6" }, new[] { RowColor("Aktiv", 0), RowColor("Aktiv", 1), RowColor("Alle", 0) });

            Game.Execute("click Row_ore");
            // This quest's detail text is a single plain line without colour markup.
            Assert.Equal("Baue 10 Ferro ab.", Text("DetailObjectives"));
            Game.Execute("click Row_welcome");
            Assert.Equal("Keine Aufgaben definiert.", Text("DetailObjectives"));
            // A quest with no objectives has its progress text and bar removed.
            Assert.Null(GameObject.Find("DetailProgress"));
            Assert.Null(GameObject.Find("DetailProgressBar"));

            Game.Execute("session {\"CurrentQuests\":[]}");
            Frames(61);
            // Empty lists each show a single "–" placeholder row.
            Assert.Equal(new[] { "–", "–", "–" }, new[] { "Aktiv", "Alle", "Abgeschlossen" }.SelectMany(Texts));
            Assert.Equal("(0)", Text("AlleCount"));
        }
    }
}
