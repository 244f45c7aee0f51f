using System;
using System.Threading.Tasks;
using UnityEngine;

namespace BrasaVia.Core
{
    /// <summary>
    /// Asynchrone Zustandsverwaltung für Sector Commander.
    /// Prüft jeden Zustandsübergang vor der Ausführung.
    /// </summary>
    public class GameStateManager : MonoBehaviour
    {
        public static GameStateManager Instance { get; private set; }

        /// <summary>
        /// Alle möglichen Zustände des Spiels.
        /// </summary>
        public enum GameState
        {
            /// <summary>Noch nicht initialisiert.</summary>
            Uninitialized,
            /// <summary>Core-Systeme starten.</summary>
            BootingCore,
            /// <summary>Core bereit, wartet auf Login.</summary>
            CoreReady,
            /// <summary>Login-Screen sichtbar.</summary>
            WaitingForLogin,
            /// <summary>Authentifizierung läuft.</summary>
            Authenticating,
            /// <summary>Authentifiziert, wartet auf Sektor-Laden.</summary>
            Authenticated,
            /// <summary>Lädt Sektor-Szene (asynchron).</summary>
            LoadingSector,
            /// <summary>Sektor geladen, spawnt Objekte.</summary>
            SpawningObjects,
            /// <summary>Initialisiert Spiel-Systeme.</summary>
            InitializingSystems,
            /// <summary>Bereit für Gameplay.</summary>
            Ready,
            /// <summary>Aktives Gameplay.</summary>
            Playing,
            /// <summary>Pausiert.</summary>
            Paused,
            /// <summary>Zwischen Sektoren (Gate-Transfer).</summary>
            Transitioning,
            /// <summary>Andockvorgang läuft.</summary>
            Docking,
            /// <summary>Im Hangar angedockt.</summary>
            Docked,
            /// <summary>Logout läuft.</summary>
            LoggingOut,
            /// <summary>Fehler aufgetreten.</summary>
            Error
        }

        /// <summary>Aktueller Zustand.</summary>
        public GameState CurrentState { get; private set; } = GameState.Uninitialized;

        /// <summary>Vorheriger Zustand.</summary>
        public GameState PreviousState { get; private set; } = GameState.Uninitialized;

        /// <summary>Sektor-Key des aktuellen Sektors.</summary>
        public string CurrentSectorKey { get; private set; }

        /// <summary>Wird ein Übergang gerade durchgeführt?</summary>
        public bool IsTransitioning { get; private set; } = false;

        /// <summary>Aktuelle Fehlermeldung (bei State.Error).</summary>
        public string ErrorMessage { get; private set; }

        // Events
        public event Action<GameState, GameState> OnBeforeStateChange;
        public event Action<GameState, GameState> OnStateChanged;

        #region Lifecycle

        private void Awake()
        {
            // Destroys a duplicate but keeps the existing instance; the this-check lets Awake run
            // again on the same object.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);
            // Every session starts in Uninitialized, so the first allowed step is BootingCore.
            CurrentState = GameState.Uninitialized;

            Debug.Log($"[GameStateManager] Initialisiert. State: {CurrentState}");
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        #endregion

        #region State Transitions

        /// <summary>
        /// Synchroner State-Übergang (für einfache Transitions).
        /// </summary>
        public bool TransitionTo(GameState newState, string context = null)
        {
            // Blocks re-entrant transitions started from inside an OnBeforeStateChange or
            // OnStateChanged handler; such a call returns false.
            if (IsTransitioning)
            {
                Debug.LogWarning($"[GameStateManager] Transition blockiert: Bereits im Übergang!");
                return false;
            }

            if (!CanTransition(CurrentState, newState))
            {
                Debug.LogError($"[GameStateManager] Ungültiger Übergang: {CurrentState} → {newState}");
                return false;
            }

            // The flag is set before OnBeforeStateChange, so a handler cannot start its own
            // transition and move the state away from the one checked above.
            IsTransitioning = true;
            try
            {
                OnBeforeStateChange?.Invoke(CurrentState, newState);

                PreviousState = CurrentState;
                CurrentState = newState;

                var msg = string.IsNullOrEmpty(context) ? "" : $" ({context})";
                Debug.Log($"[GameStateManager] {PreviousState} → {CurrentState}{msg}");

                OnStateChanged?.Invoke(PreviousState, CurrentState);
            }
            finally
            {
                // Also cleared when a handler throws, so later transitions are not blocked.
                IsTransitioning = false;
            }

            return true;
        }

        /// <summary>
        /// Asynchroner State-Übergang (für komplexe Operationen wie Sektor-Laden).
        /// </summary>
        public async Task<bool> TransitionToAsync(GameState newState, Func<System.Threading.CancellationToken, Task> asyncOperation, string context = null)
        {
            // The state changes before the operation runs, so the manager already reports newState
            // while the work is still in progress.
            if (!TransitionTo(newState, context))
                return false;

            try
            {
                // The token source is local and never cancelled, so the operation cannot be
                // cancelled through it.
                var cancellationTokenSource = new System.Threading.CancellationTokenSource();
                await asyncOperation(cancellationTokenSource.Token);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[GameStateManager] Fehler in {newState}: {ex.Message}");
                // ErrorMessage is set before the switch to Error, so OnStateChanged handlers can
                // read it.
                ErrorMessage = ex.Message;
                TransitionTo(GameState.Error, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Prüft, ob ein Übergang erlaubt ist.
        /// </summary>
        private bool CanTransition(GameState from, GameState to)
        {
            // Error is reachable from every state, including Error itself.
            if (to == GameState.Error)
                return true;

            // Every pair not listed is refused, including staying in the current state. Leaving
            // Error is only possible to WaitingForLogin.
            return (from, to) switch
            {
                (GameState.Uninitialized, GameState.BootingCore) => true,
                (GameState.BootingCore, GameState.CoreReady) => true,
                (GameState.CoreReady, GameState.WaitingForLogin) => true,
                (GameState.WaitingForLogin, GameState.Authenticating) => true,
                (GameState.Authenticating, GameState.Authenticated) => true,
                (GameState.Authenticating, GameState.WaitingForLogin) => true, // Rollback
                (GameState.Authenticated, GameState.LoadingSector) => true,
                (GameState.LoadingSector, GameState.SpawningObjects) => true,
                (GameState.SpawningObjects, GameState.InitializingSystems) => true,
                (GameState.InitializingSystems, GameState.Ready) => true,
                (GameState.Ready, GameState.Playing) => true,
                (GameState.Playing, GameState.Paused) => true,
                (GameState.Playing, GameState.Transitioning) => true,
                (GameState.Playing, GameState.Docking) => true,
                (GameState.Playing, GameState.LoggingOut) => true,
                (GameState.Paused, GameState.Playing) => true,
                (GameState.Paused, GameState.LoggingOut) => true,
                (GameState.Transitioning, GameState.LoadingSector) => true,
                (GameState.Docking, GameState.Docked) => true,
                (GameState.Docked, GameState.Playing) => true,
                (GameState.Docked, GameState.LoggingOut) => true,
                (GameState.LoggingOut, GameState.WaitingForLogin) => true,
                (GameState.Error, GameState.WaitingForLogin) => true,
                _ => false
            };
        }

        #endregion

        #region Convenience Methods

        /// <summary>Setzt den aktuellen Sektor.</summary>
        public void SetCurrentSector(string sectorKey)
        {
            CurrentSectorKey = sectorKey;
            Debug.Log($"[GameStateManager] Sektor gesetzt: {sectorKey}");
        }

        /// <summary>Prüft, ob Gameplay aktiv ist.</summary>
        public bool IsGameplayActive() =>
            CurrentState == GameState.Playing || CurrentState == GameState.Paused || CurrentState == GameState.Docked;

        /// <summary>Prüft, ob Spieler Steuerung hat.</summary>
        public bool IsPlayerControlEnabled() =>
            CurrentState == GameState.Playing;

        /// <summary>Prüft, ob UI interaktiv ist.</summary>
        public bool IsUIInteractive() =>
            CurrentState == GameState.Playing || CurrentState == GameState.Paused || CurrentState == GameState.Docked;

        /// <summary>Setzt Fehler-State mit Nachricht.</summary>
        public void SetError(string message)
        {
            // The message is stored before the transition, so OnStateChanged handlers can read it.
            ErrorMessage = message;
            TransitionTo(GameState.Error, message);
        }

        #endregion
    }
}
