/*
 * Builds a row of toggleable hotbar slots for the local ship's weapon slots and asteroid scanner,
 * driven by mouse clicks and the digit keys 1 to 5. RebuildSlots runs when the game state becomes
 * Playing, or already is when the subscription is made, and whenever the bound WeaponSystem raises
 * OnLoadoutApplied. It destroys the existing slots and rebinds to the current player ship's weapon
 * system, or to the first non-remote one. It then instantiates one prefab per weapon slot and a
 * trailing scanner slot. Toggling flips a slot's isActive, pushes it to the weapon system or to
 * the scanner's enabled flag, and recolours the slot. Update polls the hotkeys and rewrites ammo
 * and cooldown displays every frame, and the order of _slots decides which digit toggles which
 * slot.
 */
using System.Collections.Generic;
using BrasaVia.Core;
using BrasaVia.Network;
using BrasaVia.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BrasaVia.UI
{
    /// <summary>
    /// System-Hotbar am unteren Bildschirmrand.
    /// Zeigt verfügbare Waffen und Module mit Hotkeys 1-5.
    /// Klick oder Tastendruck toggelt den Slot aktiv/inaktiv.
    ///
    /// Setup:
    /// 1. Leeres GameObject "ShipHotbar" unter UICanvas
    /// 2. ShipHotbar.cs anhängen
    /// 3. WeaponsContainer und ModulesContainer (RectTransforms) zuweisen
    /// 4. Slot-Prefab zuweisen
    /// </summary>
    public class ShipHotbar : MonoBehaviour
    {
        [Header("UI-Referenzen")]
        public RectTransform weaponsContainer;
        public RectTransform modulesContainer;
        /// <summary>
        /// AddSlot looks for children named BG, Border, CooldownOverlay, KeyLabel, NameLabel and
        /// AmmoLabel. Any that are missing stay unstyled, with no error.
        /// </summary>
        public GameObject    slotPrefab;

        [Header("Farben")]
        public Color colorActive         = new Color(0.2f, 0.8f, 0.2f, 1f);
        public Color colorInactive       = new Color(0.25f, 0.25f, 0.25f, 1f);
        public Color colorBorderActive   = new Color(0f, 1f, 0.5f, 1f);
        public Color colorBorderInactive = new Color(0.15f, 0.15f, 0.15f, 1f);

        [Header("System-Referenzen (optional, werden auto-gefunden)")]
        public WeaponSystem    weaponSystem;
        /// <summary>
        /// Searched for only while null, so once found it stays bound across later rebuilds.
        /// </summary>
        public AsteroidScanner asteroidScanner;

        /// <summary>
        /// Set in Awake. With several hotbars, the last one to wake is the one stored.
        /// </summary>
        public static ShipHotbar Instance { get; private set; }

        private enum SlotType { Weapon, Scanner }

        private class HotbarSlot
        {
            public SlotType type;
            public GameObject go;
            public Image bg, border, cooldownOverlay;
            public TMP_Text keyLabel, nameLabel, ammoLabel;
            /// <summary>
            /// Stays -1 for the scanner slot, which is never passed to the weapon system.
            /// </summary>
            public int weaponIndex = -1;
            /// <summary>
            /// AddSlot overwrites this with the system's current enabled state, so a new slot
            /// starts out matching the system.
            /// </summary>
            public bool isActive = true;
        }

        private readonly List<HotbarSlot> _slots = new List<HotbarSlot>();

        /// <summary>
        /// Guards against subscribing twice, since both OnEnable and Start attempt it.
        /// </summary>
        private bool _stateSubscribed;


        void Awake()
        {
            // Never cleared here, so Instance keeps pointing at this component after it is
            // destroyed.
            Instance = this;
        }

        void OnEnable()
        {
            // Auf Rebake-Events hören: wenn der Hangar einen neuen Loadout-Root spawnt,
            // bauen wir die Hotbar neu auf. Subscription ist selbst nach Rebake stabil,
            // weil der GameStateManager keine konkrete WeaponSystem-Referenz hält.
            TrySubscribeToStateManager();
        }

        void Start()
        {
            // Retried because GameStateManager.Instance may not exist yet during OnEnable. If the
            // first attempt succeeded, the flag makes this one do nothing.
            TrySubscribeToStateManager();
        }

        void OnDisable()
        {
            // Referenzen freigeben (Editor-Mode-Hygiene)
            UnsubscribeFromWeaponSystem();
            // Only removes a handler that was actually added, and resets the flag so the next
            // OnEnable subscribes again.
            if (_stateSubscribed && GameStateManager.Instance != null)
            {
                GameStateManager.Instance.OnStateChanged -= OnGameStateChanged;
                _stateSubscribed = false;
            }
        }

        private void TrySubscribeToStateManager()
        {
            // Already subscribed, so there is nothing to do, and no rebuild happens here.
            if (_stateSubscribed) return;
            var gsm = GameStateManager.Instance;
            // Without a manager nothing is subscribed; the next OnEnable or Start tries again.
            if (gsm == null) return;

            gsm.OnStateChanged += OnGameStateChanged;
            _stateSubscribed = true;

            // Falls wir mitten im Spiel geboren werden (Editor-Step ohne State-Change),
            // sofort bauen.
            if (gsm.CurrentState == GameStateManager.GameState.Playing)
                RebuildSlots();
        }

        private void OnGameStateChanged(GameStateManager.GameState prev,
                                        GameStateManager.GameState next)
        {
            // Beim Wechsel in den Playing-State die Slots neu aufbauen.
            if (next == GameStateManager.GameState.Playing)
                RebuildSlots();
        }

        void Update()
        {
            // Hotkeys run before the refresh, so a scanner toggled this frame already shows Bereit
            // or AUS in the same frame.
            HandleHotkeys();
            RefreshSlots();
        }

        /// <summary>
        /// Baut alle Slots neu auf. Wird aufgerufen wenn:
        /// - der GameState auf Playing wechselt (oder beim Subscriben bereits Playing ist)
        /// - WeaponSystem.OnLoadoutApplied feuert (Hangar-Rebake hat neuen Ship gespawnt)
        /// </summary>
        private void RebuildSlots()
        {
            // Alle bestehenden Slots zerstören und aus der Liste entfernen
            foreach (var s in _slots)
                if (s?.go != null) Destroy(s.go);
            // The slot list is emptied at once, even though the slot objects are only destroyed at
            // the end of the frame.
            _slots.Clear();

            // Alte Subscription lösen, bevor wir die Referenz überschreiben
            UnsubscribeFromWeaponSystem();

            // Bevorzugt vom aktuell gespawnten Schiff-Root suchen: nach einem Hangar-Rebake
            // liegt der neue Root unter PlayerShip, und ein alter, evtl. noch nicht zerstörter
            // Vorgänger (Destroy ist deferred) soll nicht gebunden werden.
            var currentShip = PlayerSpawner.CurrentPlayerShip;
            // Passing true also finds a WeaponSystem on an inactive child of the ship.
            if (currentShip != null)
                weaponSystem = currentShip.GetComponentInChildren<WeaponSystem>(true);

            // Fallback: erste nicht-remote Instanz in der Szene (Story-Scene, keine Pooling)
            if (weaponSystem == null)
                weaponSystem = FindLocalInstance<WeaponSystem>();
            // A scanner already bound by an earlier rebuild is kept, even if the ship was
            // replaced.
            if (asteroidScanner == null)
                asteroidScanner = FindLocalInstance<AsteroidScanner>();

            // A later loadout change calls RebuildSlots again. The unsubscribe at the top keeps
            // repeated rebuilds from stacking handlers on the same system.
            if (weaponSystem != null)
                weaponSystem.OnLoadoutApplied += RebuildSlots;

            BuildSlots();
        }

        /// <summary>
        /// Findet die erste T-Komponente in der Szene, die nicht unter einem RemotePlayerShip-Root liegt.
        /// </summary>
        private static T FindLocalInstance<T>() where T : Component
        {
            // With sort mode None the result order is unspecified, so among several local
            // instances, which one is returned is not fixed.
            foreach (var c in FindObjectsByType<T>(FindObjectsSortMode.None))
            {
                // Anything under a RemotePlayerShip belongs to another player and is skipped.
                if (c.GetComponentInParent<RemotePlayerShip>() == null)
                    return c;
            }
            // Null when every instance sits under a remote ship or none exist.
            return null;
        }

        private void UnsubscribeFromWeaponSystem()
        {
            if (weaponSystem != null)
                weaponSystem.OnLoadoutApplied -= RebuildSlots;
        }

        private void BuildSlots()
        {
            // Without a prefab no slots are made, and the hotkeys find nothing to toggle.
            if (slotPrefab == null) return;

            // Waffen
            if (weaponSystem != null && weaponsContainer != null)
            {
                for (int i = 0; i < weaponSystem.SlotCount; i++)
                {
                    // Labels are 1-based: weapon slot 0 shows "1". Slots from the sixth on show 6
                    // and up but have no hotkey.
                    string key   = (i + 1).ToString();
                    string label = weaponSystem.GetSlotDisplayName(i);
                    bool enabled = weaponSystem.GetSlotEnabled(i);
                    AddWeaponSlot(weaponsContainer, key, label, i, enabled);
                }
            }

            // Scanner (immer letzter Hotbar-Slot)
            if (modulesContainer != null && asteroidScanner != null)
            {
                // The scanner's key follows the weapons: with 3 weapon slots it is labelled 4.
                // With no weapon slots built, it is labelled 1.
                string key = (_slots.Count + 1).ToString();
                // The slot starts in whatever enabled state the scanner component currently has.
                AddSlot(SlotType.Scanner, modulesContainer, key, "Scanner", asteroidScanner.enabled);
            }
        }

        HotbarSlot AddWeaponSlot(RectTransform container, string key, string label, int weaponIndex, bool initialActive)
        {
            // BuildSlots iteriert 0..SlotCount-1 — jeder Slot hat einen gültigen, eindeutigen weaponIndex.
            var slot = AddSlot(SlotType.Weapon, container, key, label, initialActive);
            // Set after AddSlot has already applied the visuals, which do not depend on the index.
            slot.weaponIndex = weaponIndex;
            return slot;
        }

        HotbarSlot AddSlot(SlotType type, RectTransform container, string key, string label, bool initialActive)
        {
            var go   = Instantiate(slotPrefab, container);
            var slot = new HotbarSlot { type = type, go = go, isActive = initialActive };

            // Transform.Find returns null for a missing child, and the ?. then leaves that field
            // null.
            slot.bg              = go.transform.Find("BG")?.GetComponent<Image>();
            slot.border          = go.transform.Find("Border")?.GetComponent<Image>();
            slot.cooldownOverlay = go.transform.Find("CooldownOverlay")?.GetComponent<Image>();
            slot.keyLabel        = go.transform.Find("KeyLabel")?.GetComponent<TMP_Text>();
            slot.nameLabel       = go.transform.Find("NameLabel")?.GetComponent<TMP_Text>();
            slot.ammoLabel       = go.transform.Find("AmmoLabel")?.GetComponent<TMP_Text>();

            if (slot.keyLabel  != null) slot.keyLabel.text  = key;
            if (slot.nameLabel != null) slot.nameLabel.text = label;

            var btn = go.GetComponent<Button>();
            // Prefabs without a Button get one, so every slot can be clicked.
            if (btn == null) btn = go.AddComponent<Button>();
            // The click listener toggles this exact slot object.
            var captured = slot;
            btn.onClick.AddListener(() => ToggleSlot(captured));

            // Appending here fixes the slot's position, which is what ToggleByIndex uses to map a
            // digit to a slot.
            _slots.Add(slot);
            ApplyVisual(slot);
            return slot;
        }

        void ToggleSlot(HotbarSlot slot)
        {
            // Flip first, then push to the system and recolour, so both see the new state.
            slot.isActive = !slot.isActive;
            ApplyToSystem(slot);
            ApplyVisual(slot);
        }

        void ApplyToSystem(HotbarSlot slot)
        {
            switch (slot.type)
            {
                case SlotType.Weapon:
                    // Does nothing if the weapon system has been lost since the slot was built.
                    weaponSystem?.SetSlotEnabled(slot.weaponIndex, slot.isActive);
                    break;
                case SlotType.Scanner:
                    // Turning the slot off disables the whole scanner component.
                    if (asteroidScanner != null)
                        asteroidScanner.enabled = slot.isActive;
                    break;
            }
        }

        void HandleHotkeys()
        {
            var kb = Keyboard.current;
            // With no keyboard connected, only mouse clicks can toggle slots.
            if (kb == null) return;

            // The checks are independent, so several digits pressed in the same frame each toggle
            // their own slot.
            if (kb.digit1Key.wasPressedThisFrame) ToggleByIndex(0);
            if (kb.digit2Key.wasPressedThisFrame) ToggleByIndex(1);
            if (kb.digit3Key.wasPressedThisFrame) ToggleByIndex(2);
            if (kb.digit4Key.wasPressedThisFrame) ToggleByIndex(3);
            if (kb.digit5Key.wasPressedThisFrame) ToggleByIndex(4);
        }

        void ToggleByIndex(int index)
        {
            // Digits beyond the slot count are ignored: with 2 slots, pressing 3 does nothing.
            if (index < _slots.Count)
                ToggleSlot(_slots[index]);
        }

        void RefreshSlots()
        {
            foreach (var slot in _slots)
            {
                // Reset for every slot, so a slot whose system is missing shows a blank label and
                // a hidden overlay.
                float cooldownFill = 0f;
                string ammoText = "";

                switch (slot.type)
                {
                    case SlotType.Weapon:
                        if (weaponSystem != null)
                        {
                            int wi = slot.weaponIndex;
                            // A max of 0 or less shows ∞, otherwise a count like 7/20. The
                            // cooldown is divided by 1 and clamped, so 0.4 fills 40 percent and
                            // anything from 1 upward fills the overlay completely.
                            int max = weaponSystem.GetSlotMaxAmmo(wi);
                            ammoText = max > 0
                                ? $"{weaponSystem.GetSlotAmmo(wi)}/{max}"
                                : "∞";
                            // Cooldown 0-1 für radialen Fill-Effekt
                            cooldownFill = weaponSystem.GetSlotCooldown(wi) > 0
                                ? Mathf.Clamp01(weaponSystem.GetSlotCooldown(wi) / 1f)
                                : 0f;
                        }
                        break;

                    case SlotType.Scanner:
                        if (asteroidScanner != null)
                        {
                            // While cooling down, the remaining seconds show with one decimal,
                            // e.g. 2.4s. Otherwise the label reads Bereit when the slot is on and
                            // AUS when it is off.
                            float rem = asteroidScanner.CooldownRemaining;
                            ammoText = rem > 0 ? $"{rem:F1}s" : (slot.isActive ? "Bereit" : "AUS");
                            // The scanner's own fraction is used directly, without the clamp the
                            // weapon branch applies.
                            cooldownFill = asteroidScanner.CooldownPercent;
                        }
                        break;
                }

                if (slot.ammoLabel != null)
                    slot.ammoLabel.text = ammoText;

                if (slot.cooldownOverlay != null)
                {
                    slot.cooldownOverlay.fillAmount = cooldownFill;
                    // The overlay is hidden below 1 percent, so tiny leftover cooldowns do not
                    // show a sliver.
                    slot.cooldownOverlay.gameObject.SetActive(cooldownFill > 0.01f);
                }
            }
        }

        void ApplyVisual(HotbarSlot slot)
        {
            // Only the background and border change with the on/off state; the labels keep their
            // colours.
            if (slot.bg != null)
                slot.bg.color = slot.isActive ? colorActive : colorInactive;
            if (slot.border != null)
                slot.border.color = slot.isActive ? colorBorderActive : colorBorderInactive;
        }
    }
}
