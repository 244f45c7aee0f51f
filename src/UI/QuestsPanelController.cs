/*
 * Builds a three-section quest list (active, all, completed) and a detail panel for the quest the
 * player selects. Refresh runs on every enable and then from Update about every two seconds. It
 * splits GameSession's quests by IsCompleted, destroys and regenerates each section's rows in
 * code, and refills _rowButtons as the rows are created. Clicking a row stores that quest as
 * _selectedQuest, recolours every row and fills the detail panel. After each refresh, the
 * selection is looked up again by MissionKey so it survives the rows and quest objects being
 * replaced. Every container, counter and detail widget is optional and skipped when unassigned.
 */
using System.Collections.Generic;
using System.Text;
using BrasaVia.Core;
using static BrasaVia.Core.GameSession;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVia.UI
{
    public class QuestsPanelController : MonoBehaviour
    {
        // ── Linke Liste: Drei Section-Container ──────────────────────
        [Header("Links: Quest-Listen Container")]
        [Tooltip("Parent-Transform für 'AKTIV'-Einträge")]
        public Transform activeQuestContainer;
        [Tooltip("Parent-Transform für 'ALLE'-Einträge")]
        public Transform allQuestContainer;
        [Tooltip("Parent-Transform für 'ABGESCHLOSSEN'-Einträge")]
        public Transform completedQuestContainer;

        // ── Zähler-Labels (optional, können leer bleiben) ────────────
        [Header("Links: Zähler-Labels (optional)")]
        [Tooltip("TMP-Label das die Anzahl aktiver Quests anzeigt")]
        public TextMeshProUGUI activeCountText;
        [Tooltip("TMP-Label das die Gesamtanzahl aller Quests anzeigt")]
        public TextMeshProUGUI allCountText;
        [Tooltip("TMP-Label das die Anzahl abgeschlossener Quests anzeigt")]
        public TextMeshProUGUI completedCountText;

        // ── Rechtes Detail-Panel ─────────────────────────────────────
        [Header("Rechts: Detail-Panel")]
        [Tooltip("Das gesamte rechte Detail-Panel (wird bei keiner Auswahl ausgeblendet)")]
        public GameObject detailPanel;
        [Tooltip("Quest-Titel (groß, fett)")]
        public TextMeshProUGUI detailTitleText;
        [Tooltip("Quest-Beschreibung")]
        public TextMeshProUGUI detailDescriptionText;
        [Tooltip("Objectives-Liste als Rich-Text")]
        public TextMeshProUGUI detailObjectivesText;
        [Tooltip("Fortschritts-Slider (nur sichtbar wenn RequiredProgress > 0)")]
        public Slider detailProgressBar;
        [Tooltip("'3 / 10' Fortschritts-Text")]
        public TextMeshProUGUI detailProgressText;
        [Tooltip("Hinweis wenn keine Quest ausgewählt ist")]
        public TextMeshProUGUI emptyDetailHint;

        // ── Interner State ───────────────────────────────────────────
        private ActiveQuest _selectedQuest;
        /// <summary>
        /// Links each generated row's Button to the quest it shows. UpdateRowHighlights uses it to
        /// recolour rows. A quest normally appears twice here, once from AKTIV or ABGESCHLOSSEN and
        /// once from ALLE.
        /// </summary>
        private readonly List<(Button btn, ActiveQuest quest)> _rowButtons = new List<(Button, ActiveQuest)>();

        // Farben (feste BSGO-ähnliche Palette)
        static readonly Color C_ACTIVE_DOT    = new Color(0.25f, 0.75f, 0.35f);
        static readonly Color C_COMPLETED_DOT = new Color(0.40f, 0.45f, 0.50f);
        /// <summary>
        /// Row background tint. UpdateRowHighlights swaps it for C_ROW_SELECTED on the selected
        /// quest's rows.
        /// </summary>
        static readonly Color C_ROW_NORMAL    = new Color(0.08f, 0.10f, 0.15f, 0.8f);
        static readonly Color C_ROW_SELECTED  = new Color(0.18f, 0.38f, 0.65f, 1.0f);
        static readonly Color C_TEXT_PRI      = new Color(0.95f, 0.97f, 1.00f);
        static readonly Color C_TEXT_SEC      = new Color(0.55f, 0.60f, 0.65f);
        static readonly Color C_TEXT_ORANGE   = new Color(0.95f, 0.70f, 0.20f);

        // Refresh-Intervall
        private const float REFRESH_INTERVAL = 2f;
        /// <summary>
        /// Starts far in the past so the elapsed-time check in Update passes at once. The Refresh
        /// in OnEnable overwrites it first anyway.
        /// </summary>
        private float _lastRefresh = -999f;

        // ════════════════════════════════════════════════════════════
        void OnEnable()
        {
            // Each enable rebuilds immediately, so reopening the panel shows current quests
            // without waiting for the interval.
            Refresh();
        }

        void Update()
        {
            // Strictly greater than 2 s: after a refresh at 10.0 s, the next one happens on the
            // first frame after 12.0 s.
            if (Time.time - _lastRefresh > REFRESH_INTERVAL)
                Refresh();
        }

        // ════════════════════════════════════════════════════════════
        public void Refresh()
        {
            _lastRefresh = Time.time;

            // Without a session an empty list is used, so every assigned section shows a
            // placeholder and its counter reads (0).
            var all      = GameSession.Instance?.CurrentQuests ?? new List<ActiveQuest>();
            var active   = new List<ActiveQuest>();
            var completed = new List<ActiveQuest>();

            foreach (var q in all)
            {
                // Every quest lands in exactly one of active or completed, and all still holds
                // every quest.
                if (q.IsCompleted) completed.Add(q);
                else active.Add(q);
            }

            // Cleared before repopulating because the old rows are being destroyed. MakeQuestRow
            // adds the new buttons back during the three calls below.
            _rowButtons.Clear();
            PopulateContainer(activeQuestContainer,    active,    activeCountText,    C_ACTIVE_DOT);
            // The ALLE section uses the active dot colour for every quest, including completed
            // ones. There, only the grey title from MakeQuestRow marks completion.
            PopulateContainer(allQuestContainer,       all,       allCountText,       C_ACTIVE_DOT);
            PopulateContainer(completedQuestContainer, completed, completedCountText, C_COMPLETED_DOT);

            // Ausgewählte Quest (per MissionKey) in der neuen Liste wiederfinden, Highlight und
            // Details auffrischen; ist sie entfallen, wieder den Hinweis zeigen.
            if (_selectedQuest != null)
            {
                // Swaps the old selection for the first quest in the new list with the same
                // MissionKey, or null if none matches. UpdateRowHighlights compares by reference,
                // so the rows only highlight again once the selection refers to a quest object
                // from the current list.
                _selectedQuest = all.Find(q => q.MissionKey == _selectedQuest.MissionKey);
                UpdateRowHighlights();
                // Re-showing the details picks up changed progress and objectives for the
                // still-selected quest.
                if (_selectedQuest != null) ShowDetail(_selectedQuest);
                else
                {
                    if (detailPanel != null)     detailPanel.SetActive(false);
                    if (emptyDetailHint != null) emptyDetailHint.gameObject.SetActive(true);
                }
            }
        }

        // ════════════════════════════════════════════════════════════
        void PopulateContainer(Transform container, List<ActiveQuest> quests,
                               TextMeshProUGUI counter, Color dotColor)
        {
            // An unassigned container also leaves its counter untouched.
            if (container == null) return;

            // Destroy is deferred, so old children remain under the container until the end of the
            // frame while the new rows are added.
            foreach (Transform t in container) Destroy(t.gameObject);

            if (counter != null)
                counter.text = quests.Count > 0 ? $"({quests.Count})" : "(0)";

            if (quests.Count == 0)
            {
                // An empty section gets a non-clickable dash row instead of staying blank.
                MakePlaceholderRow(container, "–");
                return;
            }

            foreach (var q in quests)
                MakeQuestRow(container, q, dotColor);
        }

        // ════════════════════════════════════════════════════════════
        void MakeQuestRow(Transform parent, ActiveQuest quest, Color dotColor)
        {
            // Rows are named after the MissionKey, which makes them easy to tell apart in the
            // hierarchy.
            var row = new GameObject("Row_" + quest.MissionKey);
            row.transform.SetParent(parent, false);
            // Adding a RectTransform replaces the plain Transform, so the row takes part in UI
            // layout.
            row.AddComponent<RectTransform>();

            var rowBg = row.AddComponent<Image>();
            rowBg.color = C_ROW_NORMAL;

            // Fixed 36-unit height and flexible width, which a layout group on the container can
            // use to stack full-width rows.
            var le = row.AddComponent<LayoutElement>();
            le.preferredHeight = 36f;
            le.flexibleWidth   = 1f;

            var hlg = row.AddComponent<HorizontalLayoutGroup>();
            hlg.padding              = new RectOffset(8, 8, 6, 6);
            hlg.spacing              = 8f;
            // The row sizes its children itself, so the dot's fixed 8-unit width and the title's
            // flexible width decide how the row is split.
            hlg.childControlWidth    = true;
            hlg.childControlHeight   = true;
            hlg.childForceExpandWidth  = false;
            hlg.childForceExpandHeight = true;

            // Status-Punkt
            var dot = new GameObject("Dot");
            dot.transform.SetParent(row.transform, false);
            var dotImg = dot.AddComponent<Image>();
            dotImg.color = dotColor;
            var dotLe = dot.AddComponent<LayoutElement>();
            // Fixed 8-unit width with no flex, so the status dot never grows or shrinks.
            dotLe.minWidth       = 8f;
            dotLe.preferredWidth = 8f;
            dotLe.flexibleWidth  = 0f;

            // Titel
            var titleGo = new GameObject("Title");
            titleGo.transform.SetParent(row.transform, false);
            var titleTmp = titleGo.AddComponent<TextMeshProUGUI>();
            titleTmp.text            = quest.Title;
            titleTmp.fontSize        = 13;
            // Completed quests get the secondary grey title; open quests get the bright primary
            // colour.
            titleTmp.color           = quest.IsCompleted ? C_TEXT_SEC : C_TEXT_PRI;
            titleTmp.fontStyle       = FontStyles.Normal;
            // Long titles are cut with an ellipsis instead of wrapping past the 36-unit row
            // height.
            titleTmp.overflowMode    = TextOverflowModes.Ellipsis;
            var titleLe = titleGo.AddComponent<LayoutElement>();
            // The title takes all width left over after the dot and the spacing.
            titleLe.flexibleWidth = 1f;

            // Klick-Button
            var btn = row.AddComponent<Button>();
            // ColorBlock is a struct, so the copy is edited and then assigned back to btn.colors.
            var colors = btn.colors;
            // The row background is the Button's target graphic, so the tint multiplies
            // rowBg.color. A white normal colour keeps it, so the row and its highlight show.
            colors.normalColor      = Color.white;
            // Because the tint multiplies, hovering drops the background alpha to 7 percent and
            // pressing drops it to 15 percent. For example, C_ROW_NORMAL's 0.8 alpha becomes about
            // 0.056 while hovered.
            colors.highlightedColor = new Color(1f, 1f, 1f, 0.07f);
            colors.pressedColor     = new Color(1f, 1f, 1f, 0.15f);
            btn.colors = colors;
            btn.targetGraphic = rowBg;

            // The listener is bound to this row's quest object, which is the one SelectQuest
            // stores.
            var captured = quest;
            btn.onClick.AddListener(() => SelectQuest(captured));

            // Registered so UpdateRowHighlights can recolour this row later.
            _rowButtons.Add((btn, quest));
        }

        // ════════════════════════════════════════════════════════════
        void MakePlaceholderRow(Transform parent, string text)
        {
            // Placeholders get no Button and no _rowButtons entry, so they are never highlighted
            // or selectable.
            var go = new GameObject("Placeholder");
            go.transform.SetParent(parent, false);

            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.text      = text;
            tmp.fontSize  = 12;
            tmp.color     = C_TEXT_SEC;
            tmp.alignment = TextAlignmentOptions.Center;

            var le = go.AddComponent<LayoutElement>();
            le.preferredHeight = 28f;
        }

        // ════════════════════════════════════════════════════════════
        void SelectQuest(ActiveQuest quest)
        {
            // The reference stays valid until the next Refresh swaps it for its match in the new
            // list.
            _selectedQuest = quest;
            UpdateRowHighlights();
            ShowDetail(quest);
        }

        // ════════════════════════════════════════════════════════════
        void UpdateRowHighlights()
        {
            // Compared by reference against every registered row, so a quest shown in both AKTIV
            // and ALLE is highlighted in both sections.
            foreach (var (btn, quest) in _rowButtons)
            {
                // The Image on the button's object is the row background set in MakeQuestRow.
                var img = btn.GetComponent<Image>();
                if (img != null)
                    img.color = (quest == _selectedQuest) ? C_ROW_SELECTED : C_ROW_NORMAL;
            }
        }

        // ════════════════════════════════════════════════════════════
        void ShowDetail(ActiveQuest quest)
        {
            // Refresh shows the hint and hides the panel again once the selected quest is gone.
            if (emptyDetailHint != null) emptyDetailHint.gameObject.SetActive(false);
            // Paired with hiding the hint above, so only one of the two is visible after a
            // selection.
            if (detailPanel != null)     detailPanel.SetActive(true);

            if (detailTitleText != null)
                detailTitleText.text = quest.Title;

            if (detailDescriptionText != null)
                detailDescriptionText.text = quest.Description;

            // Objectives
            if (detailObjectivesText != null)
            {
                // With no objectives, the fallback below shows the description again, or a fixed
                // notice when that is empty too.
                if (quest.Objectives != null && quest.Objectives.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (var obj in quest.Objectives)
                    {
                        // Completed objectives show as green [OK] lines and open ones as grey
                        // circles, using TextMeshPro colour tags.
                        if (obj.IsCompleted)
                            sb.AppendLine($"<color=#44FF44>[OK] {obj.Text}</color>");
                        else
                            sb.AppendLine($"<color=#AAAAAA>○  {obj.Text}</color>");
                    }
                    // TrimEnd drops the newline that the last AppendLine leaves behind.
                    detailObjectivesText.text = sb.ToString().TrimEnd();
                }
                else
                {
                    detailObjectivesText.text = string.IsNullOrEmpty(quest.Description)
                        ? "Keine Aufgaben definiert."
                        : quest.Description;
                }
            }

            // Progress bar + Text
            bool hasProgress = quest.RequiredProgress > 0;

            if (detailProgressBar != null)
            {
                // The bar is hidden for quests without a progress goal, such as RequiredProgress
                // 0.
                detailProgressBar.gameObject.SetActive(hasProgress);
                // Example: 3 of 10 gives 0.3, and Clamp01 caps 12 of 10 at 1. The float cast makes
                // the division fractional.
                if (hasProgress)
                    detailProgressBar.value = Mathf.Clamp01((float)quest.CurrentProgress / quest.RequiredProgress);
            }

            if (detailProgressText != null)
            {
                detailProgressText.gameObject.SetActive(hasProgress);
                // Shows raw counts like 3 / 10, not clamped, so an overshoot such as 12 / 10 shows
                // as it is.
                if (hasProgress)
                    detailProgressText.text = $"{quest.CurrentProgress} / {quest.RequiredProgress}";
            }
        }
    }
}
