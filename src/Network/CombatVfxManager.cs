/*
 * Plays visual effects for combat shots and ship deaths. PlayShot picks the muzzle, projectile and
 * impact prefabs, the speed and the salvo size from an AmmunitionData asset found by weapon name,
 * and falls back to the inspector fields one value at a time. With a projectile prefab it starts
 * SalvoRoutine, which launches staggered tracers; each tracer flies in its own TravelAndImpact
 * coroutine and spawns the impact when it arrives. Without a projectile prefab, the muzzle flash
 * and the impact appear at once. Every spawned object is destroyed after a fixed lifetime through
 * SpawnTimed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BrasaVia.Weapons; // AmmunitionData-Lookup an der Projektil-Spawn-Stelle
namespace BrasaVia.Network
{
    /// <summary>
    /// Zeichnet Muendungsfeuer / Projektil / Einschlag / Explosion fuer Kampfereignisse.
    /// Effekt-Prefabs kommen aus AmmunitionData (Resources/Ammo) oder aus dem Inspector —
    /// fehlen die Referenzen, wird der jeweilige Effekt einfach ausgelassen (reiner Kosmetik-Pfad).
    /// </summary>
    public class CombatVfxManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake and cleared only when that same object is destroyed.
        /// </summary>
        public static CombatVfxManager Instance { get; private set; }
        // Miss/Hit/Crit-Ergebnis aus der Kampfformel —
        // bestimmt Ziel-Abweichung, Einschlag und Crit-Effekt.
        public const byte ResultMiss = 0, ResultHit = 1, ResultCrit = 2;
        [Header("Fallback-Prefabs (wenn AmmunitionData nichts liefert)")]
        [Tooltip("Muendungsfeuer am Angreifer.")] [SerializeField] private GameObject muzzlePrefab;
        [Tooltip("Projektil, das vom Angreifer zum Ziel fliegt (leer = nur Einschlag).")] [SerializeField] private GameObject projectilePrefab;
        [Tooltip("Einschlag am Ziel.")] [SerializeField] private GameObject impactPrefab;
        [Tooltip("Explosion beim Tod eines Schiffs (Spieler/Ghost).")] [SerializeField] private GameObject explosionPrefab;
        [Tooltip("Fallback-Projektilgeschwindigkeit in m/s (AmmunitionData.projectileSpeed geht vor).")]
        [SerializeField] private float projectileSpeed = 400f;
        [Tooltip("Maximale Flugzeit (Sekunden) — deckelt die Optik-Verzoegerung bei sehr weiten Schuessen (HP sind server-seitig bereits abgezogen).")]
        [SerializeField] private float maxTravelTime = 1f;
        [Header("Trommelsalve (Optik)")]
        [Tooltip("Default-Tracer pro Server-Schuss (1 DamageEvent = 1 Salve). AmmunitionData.salvoCount > 0 geht vor.")]
        [SerializeField] private int salvoCount = 4;
        [Tooltip("Sekunden zwischen den Tracern einer Salve.")]
        [SerializeField] private float salvoInterval = 0.05f;
        [Tooltip("Streuung (Meter) am Ziel, damit die Tracer einer Salve nicht deckungsgleich liegen.")]
        [SerializeField] private float salvoSpread = 1.5f;
        [Header("Miss/Crit (Kampfformel)")]
        [Tooltip("Seitlicher Versatz (Meter), mit dem eine verfehlte Salve am Ziel vorbeizieht.")]
        [SerializeField] private float missOffset = 12f;
        [Tooltip("Skalierung des Einschlag-Effekts bei kritischen Treffern.")]
        [SerializeField] private float critImpactScale = 1.6f;

        // Client-seitiger AmmunitionData-Lookup (dbName-Index, Resources/Ammo).
        private Dictionary<string, AmmunitionData> _ammoByDbName;
        /// <summary>
        /// The index is built once, on the first call with a non-empty name; assets without a
        /// dbName are skipped, a duplicate dbName keeps the last asset loaded, and lookups are
        /// case-sensitive.
        /// </summary>
        private BrasaVia.Weapons.AmmunitionData ResolveAmmo(string weaponName)
        {
            if (string.IsNullOrEmpty(weaponName)) return null;
            if (_ammoByDbName == null)
            {
                _ammoByDbName = new Dictionary<string, AmmunitionData>();
                foreach (var a in Resources.LoadAll<AmmunitionData>("Ammo"))
                    if (!string.IsNullOrEmpty(a.dbName)) _ammoByDbName[a.dbName] = a;
                Debug.Log($"[CombatVfxManager] AmmunitionData-Lookup: {_ammoByDbName.Count} Asset(s) aus Resources/Ammo.");
            }
            if (_ammoByDbName.TryGetValue(weaponName, out var found)) return found;
            // HashSet.Add returns false for a name already seen, so each unknown name is warned
            // about only once.
            if (_fallbackLogged.Add(weaponName))
                Debug.LogWarning($"[FALLBACK] CombatVfxManager: Kein AmmunitionData mit dbName '{weaponName}' — Inspector-Prefabs werden verwendet.");
            return null;
        }
        private readonly HashSet<string> _fallbackLogged = new HashSet<string>();

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>Schuss von from nach to: Salve aus Tracern (Default 4) mit Muendungsfeuer am
        /// Angreifer. AmmunitionData (per weaponName) liefert Prefabs, Geschwindigkeit und
        /// Salvengroesse, sonst gelten die Inspector-Fallbacks. Ein Miss laesst die Salve am Ziel
        /// vorbeiziehen (ohne Einschlag), ein Crit vergroessert den Einschlag.</summary>
        public void PlayShot(Vector3 from, Vector3 to, bool skipMuzzle = false, byte result = ResultHit, string weaponName = "")
        {
            AmmunitionData ammo = ResolveAmmo(weaponName);
            // Each value falls back on its own, so an asset that sets only projectilePrefab still
            // uses the inspector muzzle and impact prefabs.
            GameObject muzzle = ammo != null && ammo.muzzleFlashPrefab != null ? ammo.muzzleFlashPrefab : muzzlePrefab;
            GameObject projectile = ammo != null && ammo.projectilePrefab != null ? ammo.projectilePrefab : projectilePrefab;
            GameObject impact = ammo != null && ammo.impactPrefab != null ? ammo.impactPrefab : impactPrefab;
            float speed = (ammo != null && ammo.projectileSpeed > 0f) ? ammo.projectileSpeed : projectileSpeed;
            int count = (ammo != null && ammo.salvoCount > 0) ? ammo.salvoCount : Mathf.Max(1, salvoCount);
            bool missed = result == ResultMiss;
            // If from equals to, shotDir is zero and so is the offset, so the salvo keeps its
            // target.
            if (missed)
            {
                // Miss: Salve zieht am Ziel vorbei.
                Vector3 shotDir = (to - from).normalized;
                // The point moves missOffset further along the shot line plus missOffset in a
                // random direction across it. With 12 m, tracers land about 17 m from the original
                // target.
                to += shotDir * missOffset + Vector3.Cross(shotDir, Random.insideUnitSphere).normalized * missOffset;
            }
            Vector3 dir = to - from;
            // LookRotation needs a non-zero direction; below 1 cm the shot keeps the identity
            // rotation.
            Quaternion rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir) : Quaternion.identity;
            float impactScale = result == ResultCrit ? critImpactScale : 1f;
            if (projectile != null)
            {
                // A miss passes a null impact, so its tracers spawn no impact when they arrive.
                StartCoroutine(SalvoRoutine(from, to, rot, skipMuzzle, muzzle, projectile,
                    missed ? null : impact, speed, count, impactScale));
            }
            else
            {
                // Without a tracer the impact appears at once, with no travel delay.
                if (!skipMuzzle && muzzle != null) SpawnTimed(muzzle, from, rot, 2f);
                if (!missed && impact != null) SpawnTimed(impact, to, rot, 3f, impactScale);
            }
        }
        /// <summary>Trommelsalve: N Tracer in salvoInterval-Abstand, jeder mit eigenem Muendungsfeuer.</summary>
        private IEnumerator SalvoRoutine(Vector3 from, Vector3 to, Quaternion rot, bool skipMuzzle,
            GameObject muzzle, GameObject projectile, GameObject impact, float speed, int count, float impactScale)
        {
            // With 4 tracers and 0.05 s spacing the last one leaves 0.15 s after the first; each
            // gets its own coroutine, so they fly at the same time, and skipMuzzle suppresses only
            // the first flash.
            for (int i = 0; i < count; i++)
            {
                if (!(i == 0 && skipMuzzle) && muzzle != null) SpawnTimed(muzzle, from, rot, 2f);
                // The first tracer hits the exact target point; the others land anywhere within
                // salvoSpread metres of it.
                Vector3 tip = i == 0 ? to : to + Random.insideUnitSphere * salvoSpread;
                GameObject proj = Instantiate(projectile, from, rot);
                StartCoroutine(TravelAndImpact(proj, from, tip, rot, impact, speed, impactScale));
                if (i < count - 1) yield return new WaitForSeconds(salvoInterval);
            }
        }
        /// <summary>Tod eines Schiffs (PlayerDied/GhostDestroyed) → Explosion am Ort.</summary>
        public void PlayDeath(Vector3 pos)
        {
            // No explosion prefab means no effect at all.
            if (explosionPrefab != null) SpawnTimed(explosionPrefab, pos, Quaternion.identity, 6f);
        }
        private IEnumerator TravelAndImpact(GameObject proj, Vector3 from, Vector3 to, Quaternion rot, GameObject impact, float speed, float impactScale)
        {
            float dist = Vector3.Distance(from, to);
            // 200 m at 400 m/s gives 0.5 s; the result stays between 0.01 s and maxTravelTime.
            float dur = Mathf.Clamp(dist / Mathf.Max(1f, speed), 0.01f, maxTravelTime);
            float t = 0f;
            // If the tracer is destroyed elsewhere the flight stops early, but the impact still
            // spawns.
            while (t < dur && proj != null)
            {
                t += Time.deltaTime;
                // On the last frame t / dur can pass 1; Vector3.Lerp clamps it, so the tracer ends
                // exactly at to.
                proj.transform.position = Vector3.Lerp(from, to, t / dur);
                yield return null;
            }
            if (proj != null) Destroy(proj);
            if (impact != null) SpawnTimed(impact, to, rot, 3f, impactScale);
        }
        /// <summary>
        /// The scale multiplies the prefab's own localScale, and a scale of 1 leaves it untouched.
        /// </summary>
        private static void SpawnTimed(GameObject prefab, Vector3 pos, Quaternion rot, float ttl, float scale = 1f)
        {
            GameObject go = Instantiate(prefab, pos, rot);
            if (!Mathf.Approximately(scale, 1f)) go.transform.localScale *= scale;
            Destroy(go, ttl);
        }
    }
}
