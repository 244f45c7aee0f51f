// Stand-in for the Unity engine (not the engine): Debug, Time, PlayerPrefs (a JSON file in the working folder),
// Resources (an in-memory asset table in place of the editor's asset database), the Input System's keyboard
// and UnityWebRequest (a real HTTP request through HttpClient).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("WARNUNG " + message);
        public static void LogError(object message) => Console.WriteLine("FEHLER " + message);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class PlayerPrefs
    {
        private const string FileName = "PlayerPrefs.json";
        private static Dictionary<string, string> _values;
        // Read from the file on first use.
        private static Dictionary<string, string> Values => _values ??= File.Exists(FileName)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FileName))
            : new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value;
        public static void DeleteKey(string key) => Values.Remove(key);
        /// <summary>
        /// Only this call writes the file here, so values set without a later Save are lost,
        /// whereas Unity also writes PlayerPrefs to disk when the application quits.
        /// </summary>
        public static void Save() => File.WriteAllText(FileName, JsonSerializer.Serialize(Values));
        internal static void Forget() => _values = null;
    }

    public static class Resources
    {
        private static readonly List<(string path, Object asset)> _assets = new List<(string, Object)>();
        /// <summary>Stand-in only: puts an asset under a path such as "Ammo/Laser", as the asset database holds it.</summary>
        public static void Add(string path, Object asset) => _assets.Add((path, asset));
        /// <summary>
        /// Only assets whose path starts with the given path plus a slash match here, so a path
        /// that names a single asset, such as "Ammo/Laser", gives an empty array. Unity instead
        /// returns that asset.
        /// </summary>
        public static T[] LoadAll<T>(string path) where T : Object =>
            _assets.Where(a => a.path.StartsWith(path + "/")).Select(a => a.asset).OfType<T>().ToArray();
        internal static void Clear() => _assets.Clear();
    }
}

namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        private bool _pressed;
        public bool wasPressedThisFrame { get; private set; }
        /// <summary>Stand-in only: a key press, seen by wasPressedThisFrame during the next frame.</summary>
        public void Press() => _pressed = true;
        internal void NextFrame() { wasPressedThisFrame = _pressed; _pressed = false; }
    }

    public class Keyboard
    {
        public static Keyboard current { get; internal set; } = new Keyboard();
        private readonly KeyControl[] _digits = Enumerable.Range(0, 10).Select(_ => new KeyControl()).ToArray();
        public KeyControl digit1Key => _digits[1];
        public KeyControl digit2Key => _digits[2];
        public KeyControl digit3Key => _digits[3];
        public KeyControl digit4Key => _digits[4];
        public KeyControl digit5Key => _digits[5];
        /// <summary>Stand-in only: the key of the digit 0 to 9.</summary>
        public KeyControl DigitKey(int digit) => _digits[digit];
        internal void NextFrame() { foreach (var k in _digits) k.NextFrame(); }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation
    {
        private readonly Task _request;
        internal UnityWebRequestAsyncOperation(Task request) { _request = request; }
        /// <summary>True once the response, or the failure, is in.</summary>
        public bool isDone => _request.IsCompleted;
    }

    public class DownloadHandler
    {
        public string text { get; internal set; } = "";
    }

    public class UnityWebRequest
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        private static readonly HttpClient _http = new HttpClient();
        public string url { get; set; }
        public string method { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");
        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation(Run());

        private async Task Run()
        {
            try
            {
                using var response = await _http.SendAsync(new HttpRequestMessage(new HttpMethod(method), url)).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                downloadHandler.text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            }
            catch (Exception) { result = Result.ConnectionError; }
        }
    }
}
