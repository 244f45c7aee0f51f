/*
 * Places a frame over the active UI object with a given name and shows a hint text, or hides both
 * when no such object is found. The static Instance follows the first instance that wakes, and a
 * later one destroys its GameObject. Frame and label are both optional, and each one is handled
 * only when assigned.
 */
using TMPro;
using UnityEngine;

namespace BrasaVia.Tutorial
{
    /// <summary>
    /// Hebt ein UI-Element für das Tutorial hervor: Rahmen darüber, Hinweistext daneben.
    /// </summary>
    public class TutorialUIHighlighter : MonoBehaviour
    {
        public static TutorialUIHighlighter Instance { get; private set; }

        [Header("UI-Referenzen")]
        [Tooltip("Rahmen, der über das hervorgehobene Element gelegt wird")]
        public RectTransform highlightFrame;
        [Tooltip("Label für den Hinweistext")]
        public TextMeshProUGUI hintLabel;

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            // Both elements start hidden until the first Highlight call.
            ClearHighlight();
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>Legt den Rahmen über das aktive Objekt namens uiKey und zeigt den Text.</summary>
        public void Highlight(string uiKey, string text)
        {
            // Finds only active objects, and returns the first one with that name, so a hidden or
            // duplicate name can give no target or the wrong one.
            var target = GameObject.Find(uiKey);
            if (target == null)
            {
                Debug.LogWarning($"[TutorialUIHighlighter] Kein aktives UI-Element '{uiKey}' gefunden.");
                ClearHighlight();
                return;
            }

            if (highlightFrame != null)
            {
                highlightFrame.position = target.transform.position;
                // The position is copied in world space. The size is copied only from a
                // RectTransform target, so a frame over a non-UI object keeps its previous size.
                if (target.transform is RectTransform rt) highlightFrame.sizeDelta = rt.sizeDelta;
                highlightFrame.gameObject.SetActive(true);
            }
            if (hintLabel != null)
            {
                hintLabel.text = text;
                hintLabel.gameObject.SetActive(true);
            }
        }

        public void ClearHighlight()
        {
            if (highlightFrame != null) highlightFrame.gameObject.SetActive(false);
            if (hintLabel != null) hintLabel.gameObject.SetActive(false);
        }
    }
}
