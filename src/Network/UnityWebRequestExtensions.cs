using System.Threading.Tasks;
using UnityEngine.Networking;

namespace BrasaVia.Network
{
    /// <summary>
    /// Task-Wrapper fuer UnityWebRequest-Coroutinen (ersetzt yield return req.SendWebRequest()).
    /// Errors danach wie gewohnt ueber req.result pruefen.
    /// </summary>
    public static class UnityWebRequestExtensions
    {
        /// <summary>
        /// Polls isDone after each Task.Yield, so the caller resumes only when the request has
        /// finished, whether it succeeded or failed.
        /// </summary>
        public static async Task SendWebRequestAsync(this UnityWebRequest req)
        {
            // Calls UnityWebRequest's own instance method. The wrapper has a name of its own, since
            // an extension method named like an instance method is never chosen.
            UnityWebRequestAsyncOperation op = req.SendWebRequest();
            while (!op.isDone)
                await Task.Yield();
        }
    }
}
