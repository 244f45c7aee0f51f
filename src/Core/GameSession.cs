/*
 * Holds the client's player session in one persistent MonoBehaviour: the login token, progression,
 * vitals, resources, ship loadout, zone connection details, quests, skills, buffs and group
 * members. Callers change values through the Set/Add methods, and each of those raises a matching
 * static event so listeners can redraw. RefreshAllEvents re-sends every value-carrying event at
 * once. Awake keeps the first instance alive across scene loads and publishes it through Instance.
 * Only the token is persisted, in PlayerPrefs, while the nested serializable classes give the
 * shapes of the list and loadout entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrasaVia.Core
{
    public class GameSession : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key shared by SaveToken (write), LoadSavedToken (read) and ClearSession
        /// (delete).
        /// </summary>
        private const string TokenKey = "sc_auth_token";

        // Properties
        public string Token { get; set; } = "";
        public string Username { get; set; } = "";
        public string Role { get; set; } = "player";
        public long Experience { get; set; }
        /// <summary>
        /// AvailableXp subtracts this from Experience to get the XP that can still be spent.
        /// </summary>
        public long ExperienceSpent { get; set; }
        /// <summary>
        /// XP earned within the current level. AddExperience raises it together with Experience,
        /// and NotifyLevelUp resets it to 0.
        /// </summary>
        public long ExperienceProgress { get; set; }
        public long ExperienceToNextLevel { get; set; } = 1000;
        public int Level { get; set; } = 1;
        public float CurrentHP { get; set; } = 4000f;
        public float MaxHP { get; set; } = 4000f;
        public float CurrentEnergy { get; set; } = 800f;
        public float MaxEnergy { get; set; } = 800f;
        public int CargoCapacity { get; set; } = 56;
        public long Credits { get; set; }
        public bool TutorialDone { get; set; }
        public int MineralsFerro { get; set; }
        public int MineralsTylonite { get; set; }
        public int MineralsVoid { get; set; }
        public int NovaCoins { get; set; }
        public int UserId { get; set; }
        public int FactionId { get; set; }
        public int ActiveShipId { get; set; }
        public bool IsDocked { get; set; }
        public string LastSector { get; set; } = "";
        public string DockedStationKey { get; set; } = "";
        public string DockedStationName { get; set; } = "";
        public int ZonePort { get; set; }
        public string ZoneHost { get; set; } = "";
        public string ZoneId { get; set; } = "";
        public string ZoneToken { get; set; } = "";
        public string SpawnSectorId { get; set; } = "";
        public string CurrentSectorKey { get; set; } = "alpha-prime";
        public string LastSectorBeforeDocking { get; set; } = "";
        public string CurrentShipName { get; set; } = "Viper";
        public string CurrentShipClass { get; set; } = "Fighter";
        public string CurrentShipClassDisplay { get; set; } = "";
        public List<WeaponLoadout> EquippedWeapons { get; set; } = new();
        public List<ModuleLoadout> EquippedModules { get; set; } = new();
        public Dictionary<int, int> StationInventory { get; set; } = new();
        public Dictionary<int, int> ShipCargo { get; set; } = new();
        public Dictionary<string, int> QuestItems { get; set; } = new();
        public List<SectorConnection> SectorConnections { get; set; } = new();
        public List<ActiveQuest> CurrentQuests { get; set; } = new();
        public List<SkillInfo> Skills { get; set; } = new();
        public List<SkillTrainingTime> SkillTrainingTimes { get; set; } = new();
        public ActiveSkillTraining CurrentSkillTraining { get; set; }
        public List<ActiveBuff> ActiveBuffs { get; set; } = new();
        public List<GroupMember> CurrentGroupMembers { get; set; } = new();
        public Vector3 LastPosition { get; set; }
        public float LastRotationY { get; set; }
        /// <summary>
        /// Nullable so that "no undock position" can be told apart from a stored Vector3.zero.
        /// </summary>
        public Vector3? UndockPosition { get; set; }
        public int TargetSectorId { get; set; }

        /// <summary>
        /// Scans SectorConnections in list order and returns ToSector of the first connection that
        /// is active and whose GateName matches exactly, using case-sensitive string equality.
        /// Returns -1 when nothing matches, including when the only matching gate is inactive or
        /// the list is empty.
        /// </summary>
        public int GetTargetSector(string gateName)
        {
            foreach (var conn in SectorConnections)
            {
                if (conn.GateName == gateName && conn.IsActive)
                    return conn.ToSector;
            }
            return -1;
        }

        // UI-compatible aliases
        public bool IsLoggedIn => !string.IsNullOrEmpty(Token);
        /// <summary>
        /// With Experience 5000 and ExperienceSpent 1200, this gives 3800.
        /// </summary>
        public long AvailableXp => Experience - ExperienceSpent;
        public float SpawnX { get; set; }

        public float SpawnY { get; set; }
        public float SpawnZ { get; set; }
        public bool IsNewPlayer { get; set; }

        // Events
        public static event Action<long, long> OnXPChanged;
        public static event Action<LevelUpData> OnLevelUp;
        public static event Action<int> OnLevelChanged;
        public static event Action<long> OnCreditsChanged;
        public static event Action<float, float> OnHPChanged;
        public static event Action<float, float> OnEnergyChanged;
        /// <summary>
        /// Arguments are Ferro, Tylonite, Void and NovaCoins, in the same order as SetResources.
        /// </summary>
        public static event Action<int, int, int, int> OnResourcesChanged;

        /// <summary>
        /// Re-raises each value event with the current values so a newly created UI can sync
        /// without waiting for a change. OnLevelUp is not re-sent, because it needs a LevelUpData
        /// payload.
        /// </summary>
        public void RefreshAllEvents()
        {
            OnXPChanged?.Invoke(ExperienceProgress, ExperienceToNextLevel);
            OnLevelChanged?.Invoke(Level);
            OnCreditsChanged?.Invoke(Credits);
            OnHPChanged?.Invoke(CurrentHP, MaxHP);
            OnEnergyChanged?.Invoke(CurrentEnergy, MaxEnergy);
            OnResourcesChanged?.Invoke(MineralsFerro, MineralsTylonite, MineralsVoid, NovaCoins);
        }

        // Methods the UI expects
        public void AddExperience(long amount)
        {
            // Zero or negative amounts are ignored, so SetExperience is the only way to lower XP.
            if (amount <= 0) return;
            Experience += amount;
            // Leaves Level alone even when progress passes ExperienceToNextLevel. Level changes
            // come through NotifyLevelUp or SetLevel.
            ExperienceProgress += amount;
            OnXPChanged?.Invoke(ExperienceProgress, ExperienceToNextLevel);
        }

        /// <summary>
        /// Replaces all three XP values with the given ones and raises a single OnXPChanged for the
        /// new state.
        /// </summary>
        public void SetExperience(long totalXp, long progressXp, long toNextLevel)
        {
            Experience = totalXp;
            ExperienceProgress = progressXp;
            ExperienceToNextLevel = toNextLevel;
            OnXPChanged?.Invoke(ExperienceProgress, ExperienceToNextLevel);
        }

        /// <summary>
        /// Applies a level-up payload. Example: Credits 500 and data {ToLevel 4, RewardCredits 200,
        /// XpToNextLevel 0} give Level 4 and Credits 700, keep the old threshold and set progress
        /// to 0. OnLevelUp fires before OnXPChanged, so its handlers already see the reset
        /// progress. Experience itself is not changed.
        /// </summary>
        public void NotifyLevelUp(LevelUpData data)
        {
            Level = data.ToLevel;
            OnLevelChanged?.Invoke(Level);

            if (data.RewardCredits > 0)
            {
                Credits += data.RewardCredits;
                OnCreditsChanged?.Invoke(Credits);
            }

            // A non-positive threshold from the payload keeps the previous ExperienceToNextLevel.
            if (data.XpToNextLevel > 0)
                ExperienceToNextLevel = data.XpToNextLevel;

            ExperienceProgress = 0;

            OnLevelUp?.Invoke(data);
            OnXPChanged?.Invoke(ExperienceProgress, ExperienceToNextLevel);
        }

        public void SetLevel(int level)
        {
            Level = level;
            OnLevelChanged?.Invoke(Level);
        }

        /// <summary>
        /// Sets an absolute balance. AddCredits applies a delta instead.
        /// </summary>
        public void SetCredits(long amount)
        {
            Credits = amount;
            OnCreditsChanged?.Invoke(Credits);
        }

        /// <summary>
        /// A negative amount lowers the balance, and nothing here stops it from going below zero.
        /// </summary>
        public void AddCredits(long amount)
        {
            Credits += amount;
            OnCreditsChanged?.Invoke(Credits);
        }

        /// <summary>
        /// The event receives the arguments just stored, so listeners and properties agree.
        /// </summary>
        public void SetHP(float current, float max)
        {
            CurrentHP = current;
            MaxHP = max;
            OnHPChanged?.Invoke(current, max);
        }

        public void SetEnergy(float current, float max)
        {
            CurrentEnergy = current;
            MaxEnergy = max;
            OnEnergyChanged?.Invoke(current, max);
        }

        public void SetResources(int ferro, int tylonite, int voidM, int novaCoins)
        {
            MineralsFerro = ferro;
            MineralsTylonite = tylonite;
            MineralsVoid = voidM;
            NovaCoins = novaCoins;
            OnResourcesChanged?.Invoke(ferro, tylonite, voidM, novaCoins);
        }

        /// <summary>
        /// If an instance already exists, the whole new GameObject is destroyed, including any
        /// other components on it. DontDestroyOnLoad keeps the surviving session across scene
        /// changes.
        /// </summary>
        private void Awake()
        {
            if (Instance != null) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// PlayerPrefs.Save writes to storage right away instead of waiting for application quit.
        /// </summary>
        public void SaveToken(string token)
        {
            Token = token;
            PlayerPrefs.SetString(TokenKey, token);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns null rather than "" when nothing is stored. It does not set Token, so the caller
        /// must apply the result itself.
        /// </summary>
        public string LoadSavedToken()
        {
            string saved = PlayerPrefs.GetString(TokenKey, "");
            return string.IsNullOrEmpty(saved) ? null : saved;
        }

        /// <summary>
        /// Resets only identity and zone connection fields and deletes the stored token.
        /// Progression, resources, loadout, quests and the other fields keep their values.
        /// </summary>
        public void ClearSession()
        {
            Token = "";
            UserId = 0;
            Username = "";
            FactionId = 0;
            ActiveShipId = 0;
            ZoneHost = "";
            ZonePort = 0;
            ZoneId = "";
            ZoneToken = "";
            PlayerPrefs.DeleteKey(TokenKey);
            PlayerPrefs.Save();
        }

        // ===== Quest-Items =====

        public int GetQuestItemCount(string itemKey)
        {
            // An unknown key counts as 0, with no entry created.
            return QuestItems.TryGetValue(itemKey, out var count) ? count : 0;
        }

        /// <summary>
        /// Adds to an existing count or creates the entry with the given amount.
        /// </summary>
        public void AddQuestItem(string itemKey, int amount)
        {
            if (QuestItems.ContainsKey(itemKey))
                QuestItems[itemKey] += amount;
            else
                QuestItems[itemKey] = amount;
        }

        /// <summary>
        /// Fails without any change when the held count is below amount. Example: with 3 held,
        /// removing 3 deletes the key and returns true, while removing 4 returns false.
        /// </summary>
        public bool RemoveQuestItem(string itemKey, int amount)
        {
            int current = GetQuestItemCount(itemKey);
            if (current < amount) return false;
            QuestItems[itemKey] = current - amount;
            if (QuestItems[itemKey] <= 0)
                QuestItems.Remove(itemKey);
            return true;
        }

        /// <summary>
        /// Assigned in Awake to the first GameSession that wakes up.
        /// </summary>
        public static GameSession Instance { get; private set; }

        [System.Serializable]
        public class WeaponLoadout
        {
            public int WeaponTypeId;
            public string WeaponName = "";
            public string DisplayName = "";
            public int SlotIndex;
            public int CurrentAmmo;
            public int MaxAmmo;
            public bool IsActive;
            public float BaseDamage;
            public string DamageType = "kinetic";
            public string WeaponClass = "autocannon";
            public float MaxRange;
            public float FireRate;
            public float ReloadSec;
            public float PowerCost;
            public float FiringArc;
            public float OptimalRange;
            public string KeyBinding = "";

            // UI-compatible property aliases
            public int AmmoCurrent { get => CurrentAmmo; set => CurrentAmmo = value; }
            public int AmmoMax { get => MaxAmmo; set => MaxAmmo = value; }
            public bool IsEnabled { get => IsActive; set => IsActive = value; }
        }

        [System.Serializable]
        public class ModuleLoadout
        {
            public int ModuleTypeId;
            public string ModuleName = "";
            public string ModuleType = "";
            public int SlotIndex;
            public bool IsPassive;
            public bool IsActive;
            public float CooldownRemaining;
            public float CooldownMax;
            public string KeyBinding = "";
        }

        [System.Serializable]
        public class SectorConnection
        {
            public int Id;
            public int FromSector;
            public int ToSector;
            public string GateName = "";
            public bool IsActive;
        }

        [System.Serializable]
        public class QuestObjective
        {
            public string Text;
            public bool IsCompleted;
        }

        public class ActiveQuest
        {
            public int PlayerMissionId;
            public int MissionId;
            public string MissionKey;
            public string Title;
            public string Description;
            public string NarrativeText = "";
            public int CurrentProgress;
            public int RequiredProgress;
            public bool IsCompleted;
            public List<QuestObjective> Objectives = new();
        }

        [System.Serializable]
        public class ActiveSkillTraining
        {
            public int PlayerSkillId;
            public int SkillDefinitionId;
            public string SkillName = "";
            public int TargetLevel;
            public DateTime StartTime;
            public DateTime EndTime;

            /// <summary>
            /// Fraction of the training time that has elapsed, measured against DateTime.UtcNow and
            /// clamped to 0..1. Example: a 600-second training that is 300 seconds in gives 0.5. A
            /// zero or negative duration counts as finished (1).
            /// </summary>
            public float Progress
            {
                get
                {
                    var total = (EndTime - StartTime).TotalSeconds;
                    if (total <= 0) return 1f;
                    return UnityEngine.Mathf.Clamp01((float)((DateTime.UtcNow - StartTime).TotalSeconds / total));
                }
            }

            /// <summary>
            /// Clamped to zero once EndTime has passed, so it never goes negative.
            /// </summary>
            public TimeSpan Remaining => EndTime > DateTime.UtcNow ? EndTime - DateTime.UtcNow : TimeSpan.Zero;
            public bool IsComplete => DateTime.UtcNow >= EndTime;
        }

        [System.Serializable]
        public class SkillInfo
        {
            public int Id;
            public string Name = "";
            public string DisplayName = "";
            public string Description = "";
            public string Category = "";
            public int ParentSkillId;

            // Player-specific
            public int CurrentLevel;
            public bool IsTraining;
            public DateTime TrainingFinishesAt;
            public int XpInvested;

            public float EffectValue;
            public bool EffectPositive;
            public string EffectDesc = "";
            public string EffectStat = "";

            /// <summary>
            /// Compares against MaxLevel. With MaxLevel left at 0, any skill at level 0 or higher
            /// counts as complete, and CanTrain is then false.
            /// </summary>
            public bool IsComplete => CurrentLevel >= MaxLevel;
            public bool CanTrain => !IsTraining && !IsComplete;

            /// <summary>
            /// Only skills with no parent (ParentSkillId 0) count as unlocked here.
            /// </summary>
            public bool IsUnlocked => ParentSkillId == 0;
            public int SortOrder;
            public int MaxLevel;

            // Time remaining in training
            public TimeSpan TrainingRemaining => IsTraining && TrainingFinishesAt > DateTime.UtcNow
                ? TrainingFinishesAt - DateTime.UtcNow : TimeSpan.Zero;
        }

        [System.Serializable]
        public class SkillTrainingTime
        {
            public int Level;
            public int TrainingSeconds;
            public int XpRequired;
        }

        [System.Serializable]
        public class ActiveBuff
        {
            public string BuffKey = "";
            public float Value;
            public DateTime ExpiresAt;
            public string Label = "";
            public string IconKey = "";
            /// <summary>
            /// True from the moment ExpiresAt is reached, compared against UTC now.
            /// </summary>
            public bool IsExpired => DateTime.UtcNow >= ExpiresAt;
        }

        [System.Serializable]
        public class GroupMember
        {
            public int PlayerId;
            public string PlayerName = "";
            public int Level;
            public int CurrentHealth;
            public int MaxHealth;
            public int CurrentEnergy;
            public int MaxEnergy;
            public GameObject GameObject;
        }

        /// <summary>
        /// Payload for NotifyLevelUp. RewardCredits is added only when positive, and XpToNextLevel
        /// replaces the threshold only when positive.
        /// </summary>
        public struct LevelUpData
        {
            public int FromLevel;
            public int ToLevel;
            public long RewardCredits;
            public string UnlockKey;
            public string Label;
            public long XpToNextLevel;
        }
    }
}
