using BrasaVia.Core;
using TMPro;
using UnityEngine;

namespace BrasaVia.UI
{
    /// <summary>
    /// Eine Zeile im Quest-Tracker. Die Texte werden per Child-Name gefunden ("Title", "Progress"),
    /// da QuestTrackerUI die Komponente auch Prefabs ohne sie hinzufügt.
    /// </summary>
    public class QuestEntry : MonoBehaviour
    {
        public void Initialize(GameSession.ActiveQuest quest)
        {
            var title    = transform.Find("Title")?.GetComponent<TMP_Text>();
            var progress = transform.Find("Progress")?.GetComponent<TMP_Text>();

            if (title != null) title.text = quest.Title;

            if (progress != null)
            {
                // Fortschritt nur anzeigen, wenn die Quest einen Zielwert hat.
                bool hasProgress = quest.RequiredProgress > 0;
                progress.gameObject.SetActive(hasProgress);
                if (hasProgress)
                    progress.text = $"{quest.CurrentProgress} / {quest.RequiredProgress}";
            }
        }
    }
}
