using System;
using System.Collections.Generic;
using BrasaVia.Core;
using UnityEngine;

namespace BrasaVia.Weapons
{
    /// <summary>
    /// Waffen des Spielerschiffs. Die Slots sind der Loadout der Session (EquippedWeapons, in Listenreihenfolge).
    /// </summary>
    public class WeaponSystem : MonoBehaviour
    {
        /// <summary>Feuert, sobald ein Loadout übernommen wurde (Start, Hangar-Rebake).</summary>
        public event Action OnLoadoutApplied;

        private List<GameSession.WeaponLoadout> _slots = new List<GameSession.WeaponLoadout>();

        public int SlotCount => _slots.Count;

        private void Start()
        {
            if (GameSession.Instance != null)
                ApplyLoadout(GameSession.Instance.EquippedWeapons);
        }

        /// <summary>Übernimmt einen Loadout (Aufruf des Hangars nach einem Rebake).</summary>
        public void ApplyLoadout(List<GameSession.WeaponLoadout> loadout)
        {
            _slots = loadout ?? new List<GameSession.WeaponLoadout>();
            Debug.Log($"[WeaponSystem] Loadout übernommen: {_slots.Count} Waffe(n).");
            OnLoadoutApplied?.Invoke();
        }

        public string GetSlotDisplayName(int index) =>
            string.IsNullOrEmpty(_slots[index].DisplayName) ? _slots[index].WeaponName : _slots[index].DisplayName;

        public bool GetSlotEnabled(int index) => _slots[index].IsEnabled;
        public void SetSlotEnabled(int index, bool enabled) => _slots[index].IsEnabled = enabled;
        public int GetSlotAmmo(int index) => _slots[index].AmmoCurrent;
        public int GetSlotMaxAmmo(int index) => _slots[index].AmmoMax;
        // Rest-Cooldown in Sekunden; hier feuert nichts, also startet auch kein Cooldown.
        public float GetSlotCooldown(int index) => 0f;
    }
}
