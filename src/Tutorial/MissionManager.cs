/*
 * Keeps one MissionManager alive across scene loads as the static Instance and hands each
 * activated objective to the OnObjectiveActivated listeners. A later instance destroys its own
 * GameObject in Awake. Instance is cleared only when the registered instance itself is destroyed.
 */
using System;
using UnityEngine;

namespace BrasaVia.Tutorial
{
    /// <summary>
    /// Verwaltet die Missions-Ziele; meldet aktivierte Ziele (z. B. für Tutorial-Highlights).
    /// </summary>
    public class MissionManager : MonoBehaviour
    {
        public static MissionManager Instance { get; private set; }

        [Serializable]
        public class ObjectiveData
        {
            [Tooltip("Name des UI-Elements, das hervorgehoben wird (leer = keins)")]
            public string ui_key;
            [Tooltip("Hinweistext zum Ziel")]
            public string narrative_text;
        }

        public event Action<ObjectiveData> OnObjectiveActivated;

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>Ein Ziel wird aktiv (Aufruf aus den Missions-Updates des Servers).</summary>
        public void ActivateObjective(ObjectiveData objective)
        {
            Debug.Log($"[MissionManager] Ziel aktiv: '{objective.ui_key}'");
            // With no listeners attached, activating an objective only writes the log line.
            OnObjectiveActivated?.Invoke(objective);
        }
    }
}
