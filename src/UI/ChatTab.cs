using UnityEngine;

namespace BrasaVia.UI
{
    /// <summary>Die Tabs des Chat-Fensters; das Logbuch zeigt alles (nur Anzeige).</summary>
    public enum ChatTab { Global, System, Gruppe, Clan, Logbuch }

    /// <summary>Eine Chat-Zeile, wie ChatWindow sie in den Tab-Verläufen hält.</summary>
    public class DisplayMsg
    {
        public string Label;
        public string SenderName;
        public string Content;
        public Color  Color;
        public bool   IsSystem;
    }
}
