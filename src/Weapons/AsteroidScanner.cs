using UnityEngine;

namespace BrasaVia.Weapons
{
    /// <summary>
    /// Asteroiden-Scanner des Schiffs; die Hotbar schaltet ihn über enabled.
    /// </summary>
    public class AsteroidScanner : MonoBehaviour
    {
        [Tooltip("Cooldown eines Scans in Sekunden")]
        public float scanCooldown = 10f;

        public float CooldownRemaining { get; private set; }
        public float CooldownPercent => scanCooldown > 0f ? Mathf.Clamp01(CooldownRemaining / scanCooldown) : 0f;
    }
}
