/*
 * Shows the first few quests of the session's quest list as entries made from a prefab, and passes
 * mission objective activations on to the tutorial highlighter. Update reads
 * GameSession.Instance.CurrentQuests once per updateInterval and hands the list to UpdateQuests.
 * UpdateQuests destroys every tracked entry and then instantiates up to maxVisibleQuests new ones
 * in list order. _questEntries is the only record of what was created, and ClearQuests destroys
 * from it. The objective handler is attached in OnEnable and detached in OnDisable, but only when
 * MissionManager.Instance exists at that moment.
 */
using BrasaVia.Core;
using BrasaVia.Tutorial;
using UnityEngine;
using System.Collections.Generic;

namespace BrasaVia.UI
{
    /// <summary>
    /// BSGO-Style Quest-Tracker: Zeigt aktuelle Quests kompakt in der Ecke.
    /// Nur die wichtigsten 1-3 Quests gleichzeitig anzeigen.
    /// </summary>
    public class QuestTrackerUI : MonoBehaviour
    {
        [Header("UI References")]
        [Tooltip("Container für Quest-Entries (Vertical Layout Group)")]
        public Transform questContainer;
        
        [Tooltip("Prefab für einzelnen Quest-Eintrag")]
        public GameObject questEntryPrefab;
        
        [Header("Settings")]
        [Tooltip("Maximale Anzahl angezeigter Quests (BSGO = 1-3)")]
        public int maxVisibleQuests = 3;
        
        [Tooltip("Update-Frequenz in Sekunden")]
        public float updateInterval = 1f;
        
        /// <summary>
        /// Starts at 0, so the first rebuild waits until Time.time reaches updateInterval.
        /// </summary>
        private float _lastUpdateTime;
        private List<QuestEntry> _questEntries = new List<QuestEntry>();
        /// <summary>
        /// Starts at -1 and is overwritten with the incoming count on every UpdateQuests call,
        /// including null or empty calls, which store 0.
        /// </summary>
        private int _lastQuestCount = -1;
        
        private void OnEnable()
        {
            // Subscribe to MissionManager events for tutorial highlighting
            if (MissionManager.Instance != null)
            {
                MissionManager.Instance.OnObjectiveActivated += OnObjectiveActivated;
            }
        }
        
        private void OnDisable()
        {
            // Unsubscribe from events
            if (MissionManager.Instance != null)
            {
                MissionManager.Instance.OnObjectiveActivated -= OnObjectiveActivated;
            }
        }
        
        /// <summary>
        /// Called when a new objective is activated in MissionManager
        /// </summary>
        private void OnObjectiveActivated(MissionManager.ObjectiveData objective)
        {
            // Highlight relevant UI element if objective specifies one
            if (!string.IsNullOrEmpty(objective.ui_key))
            {
                // A null narrative text is passed as an empty string, so the highlighter always
                // gets a string.
                TutorialUIHighlighter.Instance?.Highlight(
                    objective.ui_key,
                    objective.narrative_text ?? ""
                );
            }
            else
            {
                // Clear highlight if no UI element specified
                TutorialUIHighlighter.Instance?.ClearHighlight();
            }
        }
        
        void Update()
        {
            // Throttled updates
            if (Time.time - _lastUpdateTime < updateInterval)
                return;
            
            // Stamped before the rebuild. With updateInterval = 1 and a rebuild at 2.3 s, the next
            // one runs on the first frame at or after 3.3 s.
            _lastUpdateTime = Time.time;
            
            // Without a GameSession this is null, and UpdateQuests treats that like an empty list
            // and clears the tracker.
            var quests = GameSession.Instance?.CurrentQuests;
            UpdateQuests(quests);
        }
        
        public void UpdateQuests(List<GameSession.ActiveQuest> quests)
        {
            int currentQuestCount = quests?.Count ?? 0;
            _lastQuestCount = currentQuestCount;
            
            // Null and empty lists both end with no entries on screen.
            if (quests == null || quests.Count == 0)
            {
                ClearQuests();
                return;
            }
            
            // Clear all existing entries first
            ClearQuests();
            
            // Example: 5 quests with maxVisibleQuests = 3 shows quests[0] to quests[2]. A value of
            // 0 or below yields a count of 0 or less, so no entries are created.
            int visibleCount = Mathf.Min(quests.Count, maxVisibleQuests);
            
            // Create new entries for each quest
            for (int i = 0; i < visibleCount; i++)
            {
                CreateQuestEntry(quests[i]);
            }
        }
        
        private void CreateQuestEntry(GameSession.ActiveQuest quest)
        {
            // When a reference is missing, this logs once per quest on every throttled tick, and
            // the tracker stays empty.
            if (questEntryPrefab == null || questContainer == null)
            {
                Debug.LogError("[QuestTrackerUI] questEntryPrefab oder questContainer nicht zugewiesen!");
                return;
            }
            
            var go = Instantiate(questEntryPrefab, questContainer);
            var entry = go.GetComponent<QuestEntry>();
            // Prefabs without a QuestEntry get one added, so Initialize can always be called.
            if (entry == null) entry = go.AddComponent<QuestEntry>();
            
            entry.Initialize(quest);
            // Tracked so the next ClearQuests can destroy it.
            _questEntries.Add(entry);
        }
        
        private void ClearQuests()
        {
            foreach (var entry in _questEntries)
            {
                // Unity's overloaded null check skips entries whose objects were already destroyed
                // elsewhere.
                if (entry != null && entry.gameObject != null)
                {
                    // Destroy is deferred to the end of the frame, so for the rest of this frame
                    // the old entries sit under the container next to the new ones.
                    Destroy(entry.gameObject);
                }
            }
            _questEntries.Clear();
        }
    }
}
