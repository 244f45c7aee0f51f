/*
 * Runs a tabbed in-game chat panel. It reads the player, faction and sector from the game session,
 * subscribes to sector, faction, group and clan channels on the chat client, and sorts each
 * incoming message into per-tab history lists. Typed text goes to the channel of the active tab,
 * or is parsed as a slash command for whispers, replies, help and clearing. The visible rows are
 * rebuilt from the active tab's history on each tab switch and appended to as messages arrive. The
 * group, clan and sector channel names live in fields that the public setters change,
 * unsubscribing the old channel before subscribing the new one.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using BrasaVia.Core;
using BrasaVia.Network;

namespace BrasaVia.UI
{
    /// <summary>
    /// Start wires buttons, client events and game-state events, and OnDestroy removes the same
    /// handlers, so both must stay in step when a subscription is added.
    /// </summary>
    public class ChatWindow : MonoBehaviour
    {
        [Header("Message-Bereich")]
        public ScrollRect messageScrollRect;
        public Transform  messageContent;
        public GameObject messagePrefab;

        [Header("Input")]
        public TMP_InputField messageInput;
        public TMP_InputField whisperTargetInput;
        public Button          sendButton;

        /// <summary>
        /// SetupButtons deactivates these four buttons and whisperTargetInput at startup, and
        /// nothing else in this class reads them.
        /// </summary>
        [Header("Kanal-Buttons (links) — LEGACY, werden zur Laufzeit versteckt")]
        public Button btnFleet;
        public Button btnSector;
        public Button btnOpen;
        public Button btnWhisper;

        [Header("Hilfe-Button (Fragezeichen links)")]
        public Button btnHelp;

        [Header("Tab-Buttons (unten)")]
        [Tooltip("NEU: GLOBAL-Tab (Fraktions-Chat) — im Prefab zuweisen")]
        public Button tabGlobal;
        public Button tabSystem;
        [Tooltip("Wird als GRUPPE-Tab genutzt (Feldname aus Prefab-Kompatibilität)")]
        public Button tabGeschwader;
        [Tooltip("Wird als CLAN-Tab genutzt (Feldname aus Prefab-Kompatibilität)")]
        public Button tabStaffel;
        public Button tabLogbuch;

        [Header("Status-Zeile")]
        public TextMeshProUGUI statusLabel;

        [Header("Farben")]
        public Color colorFleet   = new Color(0.25f, 0.85f, 0.25f);
        public Color colorSector  = new Color(0.85f, 0.85f, 0.25f);
        public Color colorOpen    = new Color(0.85f, 0.55f, 0.25f);
        public Color colorWhisper = new Color(0.75f, 0.30f, 0.95f);
        public Color colorWhisperSent = new Color(0.40f, 0.65f, 0.95f);
        public Color colorGroup   = new Color(0.30f, 0.75f, 0.95f);
        public Color colorClan    = new Color(0.95f, 0.60f, 0.20f);
        public Color colorSystem  = new Color(0.55f, 0.55f, 0.55f);

        [Header("Einstellungen")]
        public int maxHistoryPerTab = 100;

        /// <summary>
        /// Start switches to Global right away, so this initial value only matters before Start
        /// runs.
        /// </summary>
        private ChatTab _activeTab = ChatTab.System;
        /// <summary>
        /// Used as the sector key whenever the session has no non-empty CurrentSectorKey.
        /// </summary>
        private string _sectorKey = "alpha-prime";
        /// <summary>
        /// Holds the full channel name with its "group:" prefix, or empty for no group; empty
        /// disables the GRUPPE tab and skips subscribing and sending.
        /// </summary>
        private string _squadronCh = "";
        private string _clanCh = "";
        /// <summary>
        /// Set by OnMsg from received whispers and read by the /r command; it stays empty until the
        /// first whisper arrives.
        /// </summary>
        private string _lastWhisperFrom = "";
        private int _myUserId;
        private int _factionId;

        /// <summary>
        /// All five tabs are keys from the start because AddToHistory indexes this dictionary
        /// directly, and any tab passed to it without a key here would throw.
        /// </summary>
        private readonly Dictionary<ChatTab, List<DisplayMsg>> _history = new Dictionary<ChatTab, List<DisplayMsg>>
        {
            { ChatTab.Global, new List<DisplayMsg>() },
            { ChatTab.System, new List<DisplayMsg>() },
            { ChatTab.Gruppe, new List<DisplayMsg>() },
            { ChatTab.Clan,   new List<DisplayMsg>() },
            { ChatTab.Logbuch, new List<DisplayMsg>() }
        };
        /// <summary>
        /// Tracks the rows currently instantiated so RebuildDisplay can destroy them; it is not
        /// trimmed along with history, so until the next rebuild the view can hold more rows than
        /// maxHistoryPerTab.
        /// </summary>
        private readonly List<GameObject> _displayed = new List<GameObject>();

        // Handler-Referenz fuer sauberes Un-Subscriben
        private System.Action _onDisconnectedHandler;

        /// <summary>
        /// Session data is read before the client handlers run, so the first OnChatConnected
        /// subscribes with the loaded faction and sector.
        /// </summary>
        private void Start()
        {
            // Spieler-Daten aus GameSession holen
            var session = GameSession.Instance;
            if (session != null)
            {
                _myUserId = session.UserId;
                _factionId = session.FactionId;
                // Wie in OnChatConnected: ohne Sektor-Key in der Session bleibt der bisherige.
                if (!string.IsNullOrEmpty(session.CurrentSectorKey))
                    _sectorKey = session.CurrentSectorKey;
                Debug.Log($"[ChatWindow] Session-Daten geladen: UserId={_myUserId}, FactionId={_factionId}, SectorKey='{_sectorKey}'");
            }
            else
            {
                Debug.LogWarning("[ChatWindow] GameSession.Instance ist NULL! Chat hat keine Spieler-/Sektor-Info!");
            }

            // Every field in SetupButtons is accessed with ?., so unassigned inspector references
            // are simply skipped.
            SetupButtons();

            // VerticalLayoutGroup: childControlWidth=true, childControlHeight=false
            if (messageContent != null)
            {
                // The group stretches each row to the content width but does not set row heights.
                var vlg = messageContent.GetComponent<VerticalLayoutGroup>();
                if (vlg != null)
                {
                    vlg.childControlWidth = true;
                    vlg.childControlHeight = false;
                    vlg.childForceExpandHeight = false;
                }
            }

            var client = ChatClient.Instance;
            if (client != null)
            {
                client.OnMessageReceived += OnMsg;
                client.OnConnected += OnChatConnected;
                // Service-Level Disconnect-Meldungen weiterleiten; vor dem Verbinden registriert, da ein
                // sofort scheiternder ConnectAsync OnDisconnected noch im Aufruf feuert.
                _onDisconnectedHandler = () => SetStatus("Getrennt …");
                client.OnDisconnected += _onDisconnectedHandler;

                // With an existing connection the handler is called directly so the channels get
                // subscribed now.
                if (client.IsConnected)
                {
                    OnChatConnected();
                }
                else if (session != null && !string.IsNullOrEmpty(session.Token))
                {
                    SetStatus("Verbinde …");
                    client.ConnectAsync(session.Token);
                }
            }
            else
            {
                Debug.LogWarning("[ChatWindow] ChatClient.Instance ist NULL! Chat nicht verfügbar.");
                SetStatus("Chat offline");
            }

            // Sektor-Wechsel abonnieren (GameStateManager feuert bei Playing)
            if (GameStateManager.Instance != null)
            {
                GameStateManager.Instance.OnStateChanged += OnGameStateChanged;
            }

            // Global is made active before the welcome notices, so the Global notice shows at once
            // while the System notice is only stored until that tab is opened.
            SwitchTab(ChatTab.Global);
            // GRUPPE and CLAN start non-interactable because both channel fields are still empty.
            UpdateTabAvailability();

            if (statusLabel == null)
            {
                Debug.LogError("[ChatWindow] statusLabel ist NICHT zugewiesen im Inspector! Status wird NICHT angezeigt!");
            }

            AppendSystemNoticeToTab(ChatTab.Global, "Willkommen im BrasaVia Chat! Kanal: #global");
            AppendSystemNoticeToTab(ChatTab.System, "BrasaVia Chat – bereit. Kanal: #system. /help für Befehle.");
        }

        /// <summary>
        /// OnMsg, OnChatConnected and OnGameStateChanged are method groups, so removing them
        /// matches the handlers added in Start; the lambda needs its stored reference to be
        /// removed.
        /// </summary>
        private void OnDestroy()
        {
            if (ChatClient.Instance != null)
            {
                ChatClient.Instance.OnMessageReceived -= OnMsg;
                ChatClient.Instance.OnConnected -= OnChatConnected;
                if (_onDisconnectedHandler != null)
                    ChatClient.Instance.OnDisconnected -= _onDisconnectedHandler;
            }
            if (GameStateManager.Instance != null)
            {
                GameStateManager.Instance.OnStateChanged -= OnGameStateChanged;
            }
        }

        /// <summary>
        /// Sektor-Wechsel erkennen: wenn das GameStateManager-Signal feuert
        /// UND der Sektor in der Session neu ist → Sektor-Kanal unsubscriben
        /// und für den neuen Sektor neu subscriben.
        /// </summary>
        private void OnGameStateChanged(GameStateManager.GameState from, GameStateManager.GameState to)
        {
            if (to != GameStateManager.GameState.Playing) return;
            var session = GameSession.Instance;
            if (session == null || string.IsNullOrEmpty(session.CurrentSectorKey)) return;
            // Only a different key triggers SetSector, so repeated Playing transitions in the same
            // sector cause no resubscribe and no new notice.
            if (session.CurrentSectorKey != _sectorKey)
            {
                SetSector(session.CurrentSectorKey);
            }
        }

        /// <summary>
        /// Reloads session data on every connect, then subscribes all known channels, including
        /// group or clan channels set while the client was offline.
        /// </summary>
        private void OnChatConnected()
        {
            var session = GameSession.Instance;
            if (session != null)
            {
                _myUserId = session.UserId;
                _factionId = session.FactionId;
                if (!string.IsNullOrEmpty(session.CurrentSectorKey))
                    _sectorKey = session.CurrentSectorKey;
            }
            SetStatus("Verbunden [OK]");
            Debug.Log($"[ChatWindow] Chat verbunden — UserId={_myUserId}, FactionId={_factionId}, Sector='{_sectorKey}'");

            // Channels abonnieren
            if (!string.IsNullOrEmpty(_sectorKey))
                ChatClient.Instance?.SubscribeAsync($"sector:{_sectorKey}");
            // A faction id of 0 or less is treated as no faction, so no faction channel is
            // subscribed.
            if (_factionId > 0)
                ChatClient.Instance?.SubscribeAsync($"faction:{_factionId}");
            if (!string.IsNullOrEmpty(_squadronCh))
                ChatClient.Instance?.SubscribeAsync(_squadronCh);
            if (!string.IsNullOrEmpty(_clanCh))
                ChatClient.Instance?.SubscribeAsync(_clanCh);
        }

        /// <summary>
        /// Send is bound to both the button and the input's submit event, so either path runs the
        /// same checks.
        /// </summary>
        private void SetupButtons()
        {
            sendButton?.onClick.AddListener(Send);
            messageInput?.onSubmit.AddListener(_ => Send());

            // Alte Kanal-Buttons werden zur Laufzeit versteckt
            btnFleet?.gameObject.SetActive(false);
            btnSector?.gameObject.SetActive(false);
            btnOpen?.gameObject.SetActive(false);
            btnWhisper?.gameObject.SetActive(false);
            whisperTargetInput?.gameObject.SetActive(false);

            btnHelp?.onClick.AddListener(ShowHelp);

            tabGlobal?.onClick.AddListener(() => SwitchTab(ChatTab.Global));
            tabSystem?.onClick.AddListener(() => SwitchTab(ChatTab.System));
            tabGeschwader?.onClick.AddListener(() => SwitchTab(ChatTab.Gruppe));
            tabStaffel?.onClick.AddListener(() => SwitchTab(ChatTab.Clan));
            tabLogbuch?.onClick.AddListener(() => SwitchTab(ChatTab.Logbuch));
        }

        /// <summary>
        /// Public so other UI can open a tab; clearing the EventSystem selection takes focus off
        /// the clicked tab button.
        /// </summary>
        public void SwitchTab(ChatTab tab)
        {
            _activeTab = tab;
            RebuildDisplay();
            RefreshTabColors();
            EventSystem.current?.SetSelectedGameObject(null);
        }

        private void RefreshTabColors()
        {
            HighlightTab(tabGlobal, _activeTab == ChatTab.Global);
            HighlightTab(tabSystem, _activeTab == ChatTab.System);
            HighlightTab(tabGeschwader, _activeTab == ChatTab.Gruppe);
            HighlightTab(tabStaffel, _activeTab == ChatTab.Clan);
            HighlightTab(tabLogbuch, _activeTab == ChatTab.Logbuch);
        }

        private void UpdateTabAvailability()
        {
            if (tabGeschwader != null)
                tabGeschwader.interactable = !string.IsNullOrEmpty(_squadronCh);
            if (tabStaffel != null)
                tabStaffel.interactable = !string.IsNullOrEmpty(_clanCh);
        }

        /// <summary>
        /// Active tabs get the blue background and inactive ones the dark one; the pressed colour
        /// is 85% of it, e.g. (0.25, 0.55, 0.95) becomes (0.2125, 0.4675, 0.8075) with alpha kept.
        /// </summary>
        private static void HighlightTab(Button btn, bool on)
        {
            if (btn == null) return;
            var bg = on ? new Color(0.25f, 0.55f, 0.95f) : new Color(0.08f, 0.10f, 0.18f);
            var c = btn.colors;
            c.normalColor = bg;
            c.highlightedColor = bg;
            c.selectedColor = bg;
            c.pressedColor = new Color(bg.r * 0.85f, bg.g * 0.85f, bg.b * 0.85f, bg.a);
            btn.colors = c;
        }

        /// <summary>
        /// The empty-text and connection checks run before the input is cleared, so text typed
        /// while offline stays in the field; a later rejection such as having no group loses it.
        /// </summary>
        private void Send()
        {
            if (messageInput == null) return;
            var text = messageInput.text.Trim();
            if (string.IsNullOrEmpty(text)) return;

            var client = ChatClient.Instance;
            if (client == null || !client.IsConnected)
            {
                AppendSystemNotice("Nicht verbunden.");
                return;
            }

            messageInput.text = "";
            messageInput.ActivateInputField();

            // Commands are handled on any tab, including the read-only Logbuch.
            if (text.StartsWith("/"))
            {
                HandleCommand(client, text);
                return;
            }

            string ch;
            switch (_activeTab)
            {
                case ChatTab.Global:
                    // FactionId frisch aus der Session holen — Start() kann zu früh passieren,
                    // bevor die Session hydratisiert ist (FactionId waere 0).
                    int liveFaction = GameSession.Instance?.FactionId ?? _factionId;
                    // A faction id of 0 or less blocks sending on GLOBAL.
                    if (liveFaction <= 0)
                    {
                        AppendSystemNotice("Keine Fraktion — GLOBAL nicht verfügbar.");
                        return;
                    }
                    // When the live faction differs, the field is updated and the new faction
                    // channel is subscribed before the message is sent to it.
                    if (liveFaction != _factionId)
                    {
                        _factionId = liveFaction;
                        client.SubscribeAsync($"faction:{_factionId}");
                    }
                    ch = $"faction:{_factionId}"; break;
                // SYSTEM writes to the current sector channel, which uses the default key if the
                // session never supplied one.
                case ChatTab.System:
                    ch = $"sector:{_sectorKey}"; break;
                case ChatTab.Gruppe:
                    if (string.IsNullOrEmpty(_squadronCh))
                    {
                        AppendSystemNotice("Du bist in keiner Gruppe.");
                        return;
                    }
                    ch = _squadronCh; break;
                case ChatTab.Clan:
                    if (string.IsNullOrEmpty(_clanCh))
                    {
                        AppendSystemNotice("Du bist in keinem Clan.");
                        return;
                    }
                    ch = _clanCh; break;
                // Reached for Logbuch, which has no channel to write to.
                default:
                    AppendSystemNotice("Das Logbuch ist nur Anzeige — wähle GLOBAL, SYSTEM, GRUPPE oder CLAN zum Schreiben.");
                    return;
            }

            Debug.Log($"[ChatWindow] Sende Nachricht: Channel='{ch}', Text='{text}'");
            client.SendMessageAsync(ch, text);
        }

        /// <summary>
        /// Splits at the first space and lowercases only the command, e.g. "/W Bob hi there" gives
        /// cmd "/w" and args "Bob hi there", then target "Bob" and text "hi there"; "/w Bob" has no
        /// second space and gets the usage notice.
        /// </summary>
        private void HandleCommand(ChatClient client, string text)
        {
            int sp = text.IndexOf(' ');
            string cmd = (sp > 0 ? text.Substring(0, sp) : text).ToLowerInvariant();
            string args = sp > 0 ? text.Substring(sp + 1).Trim() : "";

            switch (cmd)
            {
                case "/w":
                case "/whisper":
                {
                    int nameEnd = args.IndexOf(' ');
                    if (nameEnd <= 0)
                    {
                        AppendSystemNotice("Benutzung: /w <Name> <Text>");
                        return;
                    }
                    string target = args.Substring(0, nameEnd).Trim();
                    string msg = args.Substring(nameEnd + 1).Trim();
                    if (string.IsNullOrEmpty(msg))
                    {
                        AppendSystemNotice("Benutzung: /w <Name> <Text>");
                        return;
                    }
                    client.SendWhisperAsync(target, msg);
                    break;
                }
                case "/r":
                case "/reply":
                {
                    if (string.IsNullOrEmpty(_lastWhisperFrom))
                    {
                        AppendSystemNotice("Niemand hat dir bisher geflüstert.");
                        return;
                    }
                    if (string.IsNullOrEmpty(args))
                    {
                        AppendSystemNotice("Benutzung: /r <Text>");
                        return;
                    }
                    client.SendWhisperAsync(_lastWhisperFrom, args);
                    break;
                }
                case "/help":
                case "/?":
                    ShowHelp();
                    break;
                // Clears only the active tab's list; the same messages stay in Logbuch and any
                // other tab they were routed to.
                case "/clear":
                    _history[_activeTab].Clear();
                    RebuildDisplay();
                    break;
                default:
                    AppendSystemNotice($"Unbekannter Befehl '{cmd}' — /help zeigt alle Befehle.");
                    break;
            }
        }

        private void ShowHelp()
        {
            AppendSystemNotice(
                "Chat-Hilfe:\n" +
                "GLOBAL = deine Fraktion · SYSTEM = aktueller Sektor (alle) · GRUPPE = deine Gruppe · CLAN = dein Clan · LOGBUCH = alles (nur Anzeige)\n" +
                "/w <Name> <Text> — Spieler anflüstern\n" +
                "/r <Text> — dem letzten Flüsterer antworten\n" +
                "/clear — aktuellen Tab leeren\n" +
                "/help — diese Hilfe");
        }

        /// <summary>
        /// Disconnect notices only change the status line and are never stored in any history.
        /// </summary>
        private void OnMsg(ChatMessageData data)
        {
            // Service-Level Disconnect-Meldung
            if (data.IsSystemDisconnect)
            {
                SetStatus("Getrennt …");
                return;
            }

            // The "whisper:sent" echo of the player's own whisper is excluded, so /r always
            // targets the last player who whispered to us.
            if (data.IsWhisper && data.Channel != "whisper:sent" && !string.IsNullOrEmpty(data.SenderName))
            {
                _lastWhisperFrom = data.SenderName;
            }

            // One DisplayMsg instance is shared by every tab list it goes into; clearing one list
            // leaves the others untouched.
            var dm = new DisplayMsg
            {
                Label       = ChannelLabel(data),
                SenderName  = data.SenderName,
                Content     = data.Content,
                Color       = ChannelColor(data),
                IsSystem    = data.IsSystem,
            };

            var targets = TargetTabs(data);
            foreach (var t in targets)
            {
                AddToHistory(t, dm);
                if (t == _activeTab) AppendMessage(dm);
            }
            // TargetTabs never yields Logbuch, so while Logbuch is active each message is appended
            // to the view exactly once here.
            AddToHistory(ChatTab.Logbuch, dm);
            if (_activeTab == ChatTab.Logbuch && !targets.Contains(ChatTab.Logbuch))
                AppendMessage(dm);
        }

        /// <summary>
        /// System messages go to SYSTEM only; whispers go to both GLOBAL and SYSTEM; any channel
        /// matched by no rule falls back to SYSTEM, e.g. "group:7" while no group is set.
        /// </summary>
        private List<ChatTab> TargetTabs(ChatMessageData d)
        {
            var result = new List<ChatTab>();
            if (d.IsSystem) { result.Add(ChatTab.System); return result; }
            if (d.Channel.StartsWith("faction:") || d.Channel == "global") result.Add(ChatTab.Global);
            if (d.Channel.StartsWith("sector:")) result.Add(ChatTab.System);
            if (d.IsWhisper) { result.Add(ChatTab.Global); result.Add(ChatTab.System); }
            if (!string.IsNullOrEmpty(_squadronCh) && d.Channel == _squadronCh) result.Add(ChatTab.Gruppe);
            if (!string.IsNullOrEmpty(_clanCh) && d.Channel == _clanCh) result.Add(ChatTab.Clan);
            if (result.Count == 0) result.Add(ChatTab.System);
            return result;
        }

        /// <summary>
        /// The checks run in order, so a system flag outranks a whisper, and a whisper matches
        /// "sent" anywhere in its channel name.
        /// </summary>
        private Color ChannelColor(ChatMessageData d)
        {
            if (d.IsSystem) return colorSystem;
            if (d.IsWhisper) return d.Channel.Contains("sent") ? colorWhisperSent : colorWhisper;
            if (d.Channel.StartsWith("faction:")) return colorFleet;
            if (d.Channel.StartsWith("sector:")) return colorSector;
            if (d.Channel.StartsWith("clan:")) return colorClan;
            if (d.Channel.StartsWith("group:")) return colorGroup;
            return Color.white;
        }

        /// <summary>
        /// Channels matched by no rule are shown with their raw channel name as the label.
        /// </summary>
        private string ChannelLabel(ChatMessageData d)
        {
            if (d.IsSystem) return "System";
            if (d.IsWhisper)
                return d.Channel.Contains("sent") ? (string.IsNullOrEmpty(d.TargetName) ? "→ Flüster" : "→ Flüster an " + d.TargetName)
                                                  : ("← Flüster von " + d.SenderName);
            if (d.Channel.StartsWith("faction:")) return "Global";
            if (d.Channel.StartsWith("sector:")) return "Sektor";
            if (d.Channel.StartsWith("clan:")) return "Clan";
            if (d.Channel.StartsWith("group:")) return "Gruppe";
            if (d.Channel == "global") return "Global";
            return d.Channel;
        }

        /// <summary>
        /// Destroy is deferred by Unity until the end of the frame, so old rows briefly coexist
        /// with the new ones; an unknown tab leaves the view empty.
        /// </summary>
        private void RebuildDisplay()
        {
            foreach (var g in _displayed) Destroy(g);
            _displayed.Clear();
            if (!_history.TryGetValue(_activeTab, out var msgs)) return;
            foreach (var m in msgs) AppendMessage(m);
        }

        /// <summary>
        /// The text rect is stretched over the row with 5 px side and 2 px vertical padding, and
        /// wraps at that width.
        /// </summary>
        private void AppendMessage(DisplayMsg dm)
        {
            if (messagePrefab == null || messageContent == null) return;
            var go = Instantiate(messagePrefab, messageContent);
            var tmp = go.GetComponentInChildren<TextMeshProUGUI>();
            if (tmp != null)
            {
                var rt = tmp.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = new Vector2(5, 2);
                rt.offsetMax = new Vector2(-5, -2);

                tmp.textWrappingMode = TextWrappingModes.Normal;
                tmp.overflowMode = TextOverflowModes.Overflow;
                tmp.alignment = TextAlignmentOptions.TopLeft;

                // System notices show only the coloured content; other messages show "[Label]
                // Sender: content" with the sender in a fixed yellow.
                string hex  = ColorUtility.ToHtmlStringRGB(dm.Color);
                string sHex = ColorUtility.ToHtmlStringRGB(new Color(0.95f, 0.90f, 0.50f));
                string content = EscapeRichText(dm.Content);
                tmp.text = dm.IsSystem
                    ? $"<color=#{hex}>{content}</color>"
                    : $"<color=#{hex}>[{EscapeRichText(dm.Label)}]</color> <color=#{sHex}>{EscapeRichText(dm.SenderName)}</color>: {content}";
            }
            else
            {
                Debug.LogWarning("[ChatWindow] ChatMessageItem Prefab hat kein TextMeshProUGUI Child!");
            }

            if (tmp != null)
            {
                // Falls back to 300 px when the content has no RectTransform or no width yet; 10
                // px is subtracted for the two 5 px margins.
                float w = (messageContent as RectTransform)?.rect.width ?? 300f;
                if (w <= 0) w = 300f;
                var vals = tmp.GetPreferredValues(tmp.text, w - 10f, 0f);
                var le = go.GetComponent<LayoutElement>();
                if (le == null) le = go.AddComponent<LayoutElement>();
                // Adds 4 px for the vertical padding with a 20 px floor, e.g. a 14 px text height
                // gives max(18, 20) = 20.
                le.preferredHeight = Mathf.Max(vals.y + 4, 20f);
            }

            _displayed.Add(go);

            if (messageScrollRect != null)
            {
                // The canvas is updated first so the scroll range includes the new row before
                // snapping to the bottom, which is position 0.
                Canvas.ForceUpdateCanvases();
                messageScrollRect.verticalNormalizedPosition = 0f;
            }
        }

        /// <summary>
        /// Applied to label, sender and content only, so the colour tags built around them still
        /// work; null or empty input is returned as is.
        /// </summary>
        private static string EscapeRichText(string s)
        {
            // Zero-width space after '<' keeps TextMeshPro from reading it as a tag
            return string.IsNullOrEmpty(s) ? s : s.Replace("<", "<\u200B");
        }

        /// <summary>
        /// Stores the notice in System, Logbuch and the active tab, so appending it to the view
        /// always matches the active history.
        /// </summary>
        private void AppendSystemNotice(string text)
        {
            var dm = new DisplayMsg
            {
                Label = "System", SenderName = "System",
                Content = text, Color = colorSystem, IsSystem = true
            };
            AddToHistory(ChatTab.System, dm);
            AddToHistory(ChatTab.Logbuch, dm);
            if (_activeTab != ChatTab.System && _activeTab != ChatTab.Logbuch)
                AddToHistory(_activeTab, dm);
            AppendMessage(dm);
        }

        /// <summary>
        /// The notice only appears now if its tab is active; otherwise it shows when that tab is
        /// opened.
        /// </summary>
        private void AppendSystemNoticeToTab(ChatTab tab, string text)
        {
            var dm = new DisplayMsg
            {
                Label = "System", SenderName = "System",
                Content = text, Color = colorSystem, IsSystem = true
            };
            AddToHistory(tab, dm);
            AddToHistory(ChatTab.Logbuch, dm);
            if (tab == _activeTab)
                AppendMessage(dm);
        }

        /// <summary>
        /// Every tab passed in must be a key of _history, which is built with all five tabs.
        /// </summary>
        private void AddToHistory(ChatTab tab, DisplayMsg dm)
        {
            var list = _history[tab];
            list.Add(dm);
            if (list.Count > maxHistoryPerTab) list.RemoveAt(0);
        }

        /// <summary>
        /// Does nothing when no label is assigned.
        /// </summary>
        private void SetStatus(string msg)
        {
            if (statusLabel != null) statusLabel.text = msg;
        }

        // ======================================================
        // Channel-Management
        // ======================================================
        /// <summary>Squadron-Channel setzen.</summary>
        public void SetSquadronChannel(string groupId)
        {
            // A null or empty id leaves the group, and "42" becomes "group:42"; if the client is
            // missing, the field still changes and OnChatConnected subscribes it later.
            if (!string.IsNullOrEmpty(_squadronCh))
                ChatClient.Instance?.UnsubscribeAsync(_squadronCh);
            _squadronCh = string.IsNullOrEmpty(groupId) ? "" : "group:" + groupId;
            if (!string.IsNullOrEmpty(_squadronCh))
                ChatClient.Instance?.SubscribeAsync(_squadronCh);
            UpdateTabAvailability();
        }

        /// <summary>Clan-Channel setzen.</summary>
        public void SetClanChannel(string clanId)
        {
            // Same flow as SetSquadronChannel with the "clan:" prefix and the CLAN tab.
            if (!string.IsNullOrEmpty(_clanCh))
                ChatClient.Instance?.UnsubscribeAsync(_clanCh);
            _clanCh = string.IsNullOrEmpty(clanId) ? "" : "clan:" + clanId;
            if (!string.IsNullOrEmpty(_clanCh))
                ChatClient.Instance?.SubscribeAsync(_clanCh);
            UpdateTabAvailability();
        }

        /// <summary>Sektor-Channel setzen (z. B. bei Sektorwechsel).</summary>
        public void SetSector(string sectorKey)
        {
            // Leaves the previous sector channel, joins the new one, and posts a notice that lands
            // in System, Logbuch and the active tab.
            if (!string.IsNullOrEmpty(_sectorKey))
                ChatClient.Instance?.UnsubscribeAsync("sector:" + _sectorKey);
            _sectorKey = sectorKey;
            ChatClient.Instance?.SubscribeAsync("sector:" + _sectorKey);
            AppendSystemNotice("Sektor-Chat: " + sectorKey);
        }
    }
}
