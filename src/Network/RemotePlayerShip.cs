using UnityEngine;

namespace BrasaVia.Network
{
    /// <summary>
    /// Markiert den Root eines fremden Spielerschiffs; was darunter liegt, gehört nicht dem lokalen Spieler.
    /// </summary>
    public class RemotePlayerShip : MonoBehaviour
    {
    }
}
