/*
 * Creates the player's ship from the assigned prefab when the game state changes to
 * SpawningObjects. It places the ship at the session's spawn coordinates, or at the origin without
 * a session, and any ship spawned before is replaced. The handler is attached in Start and
 * detached in OnDestroy, so a change to SpawningObjects that happens before Start runs is missed.
 */
using UnityEngine;

namespace BrasaVia.Core
{
    /// <summary>
    /// Spawnt das Spielerschiff, wenn der GameStateManager SpawningObjects erreicht.
    /// </summary>
    public class PlayerSpawner : MonoBehaviour
    {
        [Header("Schiff")]
        [Tooltip("Prefab des Spielerschiffs (mit WeaponSystem und AsteroidScanner)")]
        public GameObject playerShipPrefab;

        /// <summary>Das aktuell gespawnte Schiff des Spielers.</summary>
        public static GameObject CurrentPlayerShip { get; private set; }

        /// <summary>
        /// If GameStateManager.Instance is missing when Start runs, no handler is attached and no
        /// ship is ever spawned.
        /// </summary>
        private void Start()
        {
            if (GameStateManager.Instance != null)
                GameStateManager.Instance.OnStateChanged += OnGameStateChanged;
        }

        private void OnDestroy()
        {
            if (GameStateManager.Instance != null)
                GameStateManager.Instance.OnStateChanged -= OnGameStateChanged;
        }

        private void OnGameStateChanged(GameStateManager.GameState from, GameStateManager.GameState to)
        {
            if (to == GameStateManager.GameState.SpawningObjects)
                SpawnPlayerShip();
        }

        private void SpawnPlayerShip()
        {
            if (playerShipPrefab == null)
            {
                Debug.LogError("[PlayerSpawner] playerShipPrefab nicht zugewiesen!");
                return;
            }
            var session = GameSession.Instance;
            var pos = session != null ? new Vector3(session.SpawnX, session.SpawnY, session.SpawnZ) : Vector3.zero;

            // Ein zuvor gespawntes Schiff wird ersetzt.
            if (CurrentPlayerShip != null) Destroy(CurrentPlayerShip);
            // CurrentPlayerShip is static, so every PlayerSpawner shares it, and the latest spawn
            // replaces the ship of any other.
            CurrentPlayerShip = Instantiate(playerShipPrefab, pos, Quaternion.identity);
            CurrentPlayerShip.name = "PlayerShip";
            Debug.Log($"[PlayerSpawner] Schiff gespawnt bei {pos}");
        }
    }
}
