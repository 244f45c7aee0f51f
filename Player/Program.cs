// Start program: does the engine's part of loading a scene. It builds the scene as a scene file would hold it,
// logs in from a session file, walks the GameStateManager to Playing and runs frames at about 30 a second,
// taking one command a line from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BrasaVia.Core;
using BrasaVia.Network;
using BrasaVia.Tutorial;
using BrasaVia.UI;
using BrasaVia.Weapons;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using State = BrasaVia.Core.GameStateManager.GameState;

namespace BrasaVia.Player
{
    /// <summary>
    /// Static state shared by all members: BuildScene sets the managers, _chat and _bootStep, so it
    /// has to run before Frame or Execute, and the "type" command fails until it has.
    /// </summary>
    public static class Game
    {
        /// <summary>
        /// Default frame length for callers of Frame that pass no time; Main passes the measured
        /// time between its frames instead.
        /// </summary>
        public const float FrameTime = 1f / 30f;
        /// <summary>
        /// Ten states, one per Frame call, so Playing is reached on the tenth frame after
        /// BuildScene. PlayerSpawner spawns the ship on SpawningObjects, the seventh step.
        /// </summary>
        private static readonly State[] BootPath =
        {
            State.BootingCore, State.CoreReady, State.WaitingForLogin, State.Authenticating, State.Authenticated,
            State.LoadingSector, State.SpawningObjects, State.InitializingSystems, State.Ready, State.Playing,
        };
        // Lists in the JSON replace those of the session instead of being appended to them.
        private static readonly JsonSerializerSettings Merge = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
        /// <summary>
        /// Index of the next state in BootPath. It reaches 10 (BootPath.Length) once Playing is
        /// set, and BuildScene puts it back to 0.
        /// </summary>
        private static int _bootStep;
        /// <summary>
        /// Set by BuildScene. It stays null before that, so the "type" command cannot be used until
        /// the scene is built.
        /// </summary>
        private static ChatWindow _chat;

        public static void Main(string[] args)
        {
            // With no path, or a path to a missing file, only the usage line is printed and no
            // scene is built.
            if (args.Length == 0 || !File.Exists(args[0]))
            {
                Console.WriteLine("Aufruf: dotnet run --project Player -- <Session-Datei>   (Beispiel: Player/session.json)");
                return;
            }
            BuildScene(File.ReadAllText(args[0]));

            // The reader thread fills this queue and the frame loop drains it, so a blocked
            // ReadLine never holds up a frame.
            var lines = new ConcurrentQueue<string>();
            bool ended = false;
            // As a background thread it cannot keep the process alive once the loop in Main ends.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
                // This is set only after ReadLine returns null (end of input), and only after the
                // last line is queued, so the loop cannot miss a command.
                Volatile.Write(ref ended, true);
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            double last = 0, waitUntil = 0;
            // The loop stops only when three things hold: input has ended, the queue is empty and
            // the last wait has run out. A final "wait 2" therefore still runs about two seconds
            // of frames.
            while (!(Volatile.Read(ref ended) && lines.IsEmpty && clock.Elapsed.TotalSeconds >= waitUntil))
            {
                // The 33 ms sleep gives roughly 30 frames a second. The delta comes from the
                // stopwatch, so oversleeping shows up in Time. For example, a 40 ms gap passes
                // 0.04 to Frame.
                Thread.Sleep(33);
                double now = clock.Elapsed.TotalSeconds;
                Frame((float)(now - last));
                last = now;
                // The player takes control once the boot path has reached Playing.
                if (now < waitUntil || _bootStep < BootPath.Length || !lines.TryDequeue(out var command)) continue;
                // Reaching this line means the boot path is done, any wait has expired and one
                // command was taken, so at most one command runs per frame.
                Console.WriteLine("> " + command);
                // For example, "wait 1.5" sets waitUntil to now + 1.5, using the invariant culture
                // so the dot parses in any locale. "wait x" fails to parse and goes to Execute,
                // which reports "wait" as an unknown command.
                if (command.StartsWith("wait ") && double.TryParse(command.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                    waitUntil = now + seconds;
                else if (Execute(command) is string output)
                    Console.WriteLine(output);
            }
            // Destroys the whole scene and clears the stub engine's state once the loop ends.
            EngineLoop.Reset();
        }

        /// <summary>One frame; until Playing is reached, each frame takes the next step of the boot path.</summary>
        public static void Frame(float deltaTime = FrameTime)
        {
            // Tick runs before the transition, so on the first frame PlayerSpawner.Start
            // subscribes to state changes before BootingCore is set.
            EngineLoop.Tick(deltaTime);
            // Without a GameStateManager the boot path never advances, and the loop in Main then
            // never takes a command.
            if (_bootStep < BootPath.Length && GameStateManager.Instance != null)
                GameStateManager.Instance.TransitionTo(BootPath[_bootStep++]);
        }

        // Fills the session as the game's login answer would, and keeps the token.
        private static void Login(string sessionJson)
        {
            // Fills the existing session object in place. This needs GameSession.Instance to
            // exist, which is why BuildScene activates the manager roots before calling Login.
            JsonConvert.PopulateObject(sessionJson, GameSession.Instance, Merge);
            GameSession.Instance.SaveToken(GameSession.Instance.Token);
        }

        /// <summary>Runs one command line; returns what it prints, if anything.</summary>
        public static string Execute(string line)
        {
            // Splits at the first space only. "click SendButton" gives cmd "click" and rest
            // "SendButton", and "show" gives rest "". A leading space makes sp 0, so the whole
            // line becomes the command.
            int sp = line.IndexOf(' ');
            string cmd = sp > 0 ? line.Substring(0, sp) : line, rest = sp > 0 ? line.Substring(sp + 1) : "";
            switch (cmd)
            {
                case "key":
                    // Accepts only the single digits 0 to 9. For example, "key 10" or "key a"
                    // returns the usage text.
                    if (!int.TryParse(rest, out int digit) || digit < 0 || digit > 9) return "Taste 0 bis 9.";
                    Keyboard.current.DigitKey(digit).Press();
                    return null;
                case "click":
                    // GameObject.Find looks up an active object by name, so buttons under the
                    // inactive Prefabs holder, or inside a hidden panel, are not found.
                    var button = GameObject.Find(rest)?.GetComponent<Button>();
                    if (button == null) return $"Kein aktiver Button '{rest}'.";
                    button.Click();
                    return null;
                case "type":
                    // Sets the text first and then fires onSubmit, the way the input field would
                    // on Enter, so listeners that read either the argument or the field see the
                    // typed line.
                    _chat.messageInput.text = rest;
                    _chat.messageInput.onSubmit.Invoke(rest);
                    return null;
                case "session":
                    // Merges the JSON into the live session the same way Login does, but does not
                    // call SaveToken afterwards.
                    JsonConvert.PopulateObject(rest, GameSession.Instance, Merge);
                    return null;
                case "state":
                    // The match is case-sensitive. A numeric string such as "3" also parses, as
                    // the enum's underlying value.
                    if (!Enum.TryParse(rest, out State state)) return $"Unbekannter Zustand '{rest}'.";
                    GameStateManager.Instance.TransitionTo(state);
                    return null;
                case "objective":
                    // For example, "objective SendButton Press send" gives ui_key "SendButton" and
                    // the text "Press send". With no second word, the text is empty.
                    var parts = rest.Split(' ', 2);
                    MissionManager.Instance.ActivateObjective(new MissionManager.ObjectiveData
                        { ui_key = parts[0], narrative_text = parts.Length > 1 ? parts[1] : "" });
                    return null;
                case "shot":
                    var shot = rest.Split(' ');
                    var (from, to) = Aim();
                    // For example, "shot Laser 2" passes "Laser" as the last argument and result
                    // 2. If the second word is missing or is not a byte (0 to 255),
                    // CombatVfxManager.ResultHit is used. A bare "shot" passes an empty name.
                    CombatVfxManager.Instance.PlayShot(from, to, false, shot.Length > 1 && byte.TryParse(shot[1], out byte r) ? r : CombatVfxManager.ResultHit, shot[0]);
                    return null;
                case "death":
                    // The death effect plays at the point Aim gives, 100 m along +z from the ship.
                    CombatVfxManager.Instance.PlayDeath(Aim().to);
                    return null;
                case "show":
                    var sb = new StringBuilder();
                    // Starts from every parentless transform. Show then drops inactive objects, so
                    // the Prefabs holder and its children are never listed.
                    foreach (var root in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.parent == null))
                        Show(root, 0, sb);
                    // TrimEnd drops the final line break that AppendLine left after the last node.
                    return sb.ToString().TrimEnd();
                default:
                    return $"Unbekannter Befehl '{cmd}'. Befehle: key, click, type, session, state, objective, shot, death, wait, show";
            }
        }

        // From the player's ship to a point 100 m ahead of it.
        private static (Vector3 from, Vector3 to) Aim()
        {
            // Before SpawningObjects there is no ship, so the shot runs from (0,0,0) to (0,0,100).
            var ship = PlayerSpawner.CurrentPlayerShip;
            var from = ship != null ? ship.transform.position : Vector3.zero;
            // The offset is along world +z, not the ship's facing. A ship at (5,0,0) aims at
            // (5,0,100).
            return (from, from + new Vector3(0f, 0f, 100f));
        }

        private static void Show(Transform t, int depth, StringBuilder sb)
        {
            // activeSelf is checked for each node, so an inactive node hides its whole subtree
            // from the listing.
            if (!t.gameObject.activeSelf) return;
            var text = t.GetComponent<TMP_Text>();
            var image = t.GetComponent<Image>();
            // Each node gives one line indented by two spaces per depth. The suffix is the text in
            // quotes with newlines written as \n, or else the image colour as hex, or else the
            // world position for nodes that are not UI. For example, a button's child prints as
            // Label "Senden".
            sb.Append(' ', depth * 2).Append(t.name).AppendLine(
                text != null ? $" \"{text.text.Replace("\n", "\\n")}\"" :
                image != null ? " #" + ColorUtility.ToHtmlStringRGB(image.color) :
                t is RectTransform ? "" : " " + t.position);
            foreach (Transform child in t) Show(child, depth + 1, sb);
        }

        /// <summary>The scene as a scene file would hold it. Prefabs sit under an inactive holder, so that, like
        /// prefab assets, they neither run nor are found; the rest wakes once its fields are set: the managers
        /// first, then the login from the session file, then the interface.</summary>
        public static void BuildScene(string sessionJson)
        {
            // Resetting the step lets a second BuildScene, after EngineLoop.Reset, walk the boot
            // path again from BootingCore.
            _bootStep = 0;
            var roots = new List<GameObject>();
            // Each root is created inactive before its component is added, so no component wakes
            // before its fields are set. Roots are woken later in the order they were made.
            T Root<T>(string name) where T : Component
            {
                var go = new GameObject(name);
                go.SetActive(false);
                roots.Add(go);
                return go.AddComponent<T>();
            }

            // Children of this inactive holder are inactive in the hierarchy. They neither wake
            // nor show up in GameObject.Find, yet they can still be cloned.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            var ship = Node("PlayerShip", prefabs.transform);
            ship.AddComponent<WeaponSystem>();
            ship.AddComponent<AsteroidScanner>();
            var message = Node("ChatMessage", prefabs.transform, true);
            Text("Text", message.transform);
            var slot = Node("Slot", prefabs.transform, true);
            // Three Image parts and three text parts make up each hotbar slot prefab.
            foreach (var part in new[] { "BG", "Border", "CooldownOverlay" }) Node(part, slot.transform, true).AddComponent<Image>();
            foreach (var part in new[] { "KeyLabel", "NameLabel", "AmmoLabel" }) Text(part, slot.transform);
            var entry = Node("QuestEntry", prefabs.transform, true);
            Text("Title", entry.transform);
            Text("Progress", entry.transform);

            // The order of the Root calls sets the wake order at activation, so GameSession and
            // GameStateManager wake before the others.
            Root<GameSession>("GameSession");
            Root<GameStateManager>("GameStateManager");
            Root<ChatClient>("ChatClient");
            var vfx = Root<CombatVfxManager>("CombatVfxManager");
            // The field name is derived from the effect name. For example, "Muzzle" sets the
            // private field muzzlePrefab and "Projectile" sets projectilePrefab.
            foreach (var effect in new[] { "Muzzle", "Projectile", "Impact", "Explosion" })
                Assign(vfx, effect.ToLowerInvariant() + "Prefab", Node(effect, prefabs.transform));
            Root<MissionManager>("MissionManager");
            var highlighter = Root<TutorialUIHighlighter>("TutorialUIHighlighter");
            // Points at the inactive prefab. PlayerSpawner clones it when SpawningObjects is
            // reached.
            Root<PlayerSpawner>("PlayerSpawner").playerShipPrefab = ship;
            Root<EventSystem>("EventSystem");

            // The Canvas root also goes into roots but stays inactive past the loop below, so the
            // UI wakes only after the login.
            var canvas = Root<Canvas>("Canvas").gameObject.AddComponent<RectTransform>();
            highlighter.highlightFrame = Node("HighlightFrame", canvas, true).AddComponent<Image>().rectTransform;
            highlighter.hintLabel = Text("HintLabel", canvas);

            _chat = Node("Chat", canvas, true).AddComponent<ChatWindow>();
            var chat = _chat.transform;
            _chat.messageScrollRect = Node("Messages", chat, true).AddComponent<ScrollRect>();
            _chat.messageContent = Node("Content", _chat.messageScrollRect.transform, true).AddComponent<VerticalLayoutGroup>().transform;
            _chat.messagePrefab = message;
            _chat.messageInput = Node("MessageInput", chat, true).AddComponent<TMP_InputField>();
            _chat.whisperTargetInput = Node("WhisperInput", chat, true).AddComponent<TMP_InputField>();
            _chat.sendButton = ButtonNode("SendButton", chat, "Senden");
            _chat.btnHelp = ButtonNode("HelpButton", chat, "?");
            _chat.btnFleet = ButtonNode("BtnFleet", chat, "Flotte");
            _chat.btnSector = ButtonNode("BtnSector", chat, "Sektor");
            _chat.btnOpen = ButtonNode("BtnOpen", chat, "Offen");
            _chat.btnWhisper = ButtonNode("BtnWhisper", chat, "Flüstern");
            _chat.tabGlobal = ButtonNode("TabGlobal", chat, "GLOBAL");
            _chat.tabSystem = ButtonNode("TabSystem", chat, "SYSTEM");
            _chat.tabGeschwader = ButtonNode("TabGruppe", chat, "GRUPPE");
            _chat.tabStaffel = ButtonNode("TabClan", chat, "CLAN");
            _chat.tabLogbuch = ButtonNode("TabLogbuch", chat, "LOGBUCH");
            _chat.statusLabel = Text("Status", chat);

            var hotbar = Node("ShipHotbar", canvas, true).AddComponent<ShipHotbar>();
            hotbar.weaponsContainer = Node("Weapons", hotbar.transform, true).GetComponent<RectTransform>();
            hotbar.modulesContainer = Node("Modules", hotbar.transform, true).GetComponent<RectTransform>();
            hotbar.slotPrefab = slot;

            var tracker = Node("QuestTracker", canvas, true).AddComponent<QuestTrackerUI>();
            tracker.questContainer = Node("Entries", tracker.transform, true).AddComponent<VerticalLayoutGroup>().transform;
            tracker.questEntryPrefab = entry;

            var panel = Node("QuestsPanel", canvas, true).AddComponent<QuestsPanelController>();
            var p = panel.transform;
            panel.activeCountText = Text("AktivCount", p);
            panel.activeQuestContainer = Node("Aktiv", p, true).AddComponent<VerticalLayoutGroup>().transform;
            panel.allCountText = Text("AlleCount", p);
            panel.allQuestContainer = Node("Alle", p, true).AddComponent<VerticalLayoutGroup>().transform;
            panel.completedCountText = Text("AbgeschlossenCount", p);
            panel.completedQuestContainer = Node("Abgeschlossen", p, true).AddComponent<VerticalLayoutGroup>().transform;
            panel.detailPanel = Node("Detail", p, true);
            var detail = panel.detailPanel.transform;
            // The detail panel starts hidden.
            panel.detailPanel.SetActive(false);
            panel.detailTitleText = Text("DetailTitle", detail);
            panel.detailDescriptionText = Text("DetailDescription", detail);
            panel.detailObjectivesText = Text("DetailObjectives", detail);
            panel.detailProgressBar = Node("DetailProgressBar", detail, true).AddComponent<Slider>();
            panel.detailProgressText = Text("DetailProgress", detail);
            panel.emptyDetailHint = Text("EmptyHint", p, "Wähle eine Quest aus.");

            // Wakes every root except the Canvas, in creation order, so the managers exist before
            // the session is filled.
            foreach (var root in roots.Where(r => r != canvas.gameObject)) root.SetActive(true);
            // Runs with the managers awake but before any UI component has woken.
            Login(sessionJson);
            // The whole interface wakes last, with the session already filled in.
            canvas.gameObject.SetActive(true);
        }

        /// <summary>
        /// When rect is true, the RectTransform is added before parenting, which marks the node as
        /// UI. SetParent with false keeps the local values rather than the world ones.
        /// </summary>
        private static GameObject Node(string name, Transform parent, bool rect = false)
        {
            var go = new GameObject(name);
            if (rect) go.AddComponent<RectTransform>();
            go.transform.SetParent(parent, false);
            return go;
        }

        private static TextMeshProUGUI Text(string name, Transform parent, string text = "")
        {
            var tmp = Node(name, parent, true).AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            return tmp;
        }

        /// <summary>
        /// The image serves as the button's target graphic. Each button gets a child named "Label",
        /// so many nodes share that name.
        /// </summary>
        private static Button ButtonNode(string name, Transform parent, string label)
        {
            var go = Node(name, parent, true);
            var button = go.AddComponent<Button>();
            button.targetGraphic = go.AddComponent<Image>();
            Text("Label", go.transform, label);
            return button;
        }

        // Private [SerializeField] fields, as the engine fills them from the scene file.
        private static void Assign(Object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}
