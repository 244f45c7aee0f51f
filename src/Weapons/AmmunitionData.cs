/*
 * Holds data only: for one weapon, matched by dbName, it keeps the muzzle, projectile and impact
 * prefabs along with a tracer speed and a count per salvo. Per the tooltips, 0 in either number
 * means the CombatVfxManager's own setting applies.
 */
using UnityEngine;

namespace BrasaVia.Weapons
{
    /// <summary>
    /// Munitions-Asset (Resources/Ammo): Effekt-Prefabs und Salven-Optik je Waffe, per dbName gefunden.
    /// </summary>
    public class AmmunitionData : ScriptableObject
    {
        [Tooltip("Waffenname wie in der Datenbank (WeaponName)")]
        public string dbName = "";

        [Header("Effekte")]
        public GameObject muzzleFlashPrefab;
        public GameObject projectilePrefab;
        public GameObject impactPrefab;

        [Header("Optik")]
        [Tooltip("Projektilgeschwindigkeit in m/s (0 = Inspector-Wert des CombatVfxManager)")]
        public float projectileSpeed;
        [Tooltip("Tracer pro Salve (0 = Inspector-Wert des CombatVfxManager)")]
        public int salvoCount;
    }
}
