// Stand-in for the Unity engine (UnityEngine.dll): scenes and the networking layer's server side.
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public Scene(string name) { this.name = name; }
        public string name { get; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        internal static Scene current = new Scene("Init");
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Destroys the old scene's objects but the DontDestroyOnLoad ones, then raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var g in GameObject.all.Where(g => g.transform.parent == null && !g.keep).ToArray()) Object.Destroy(g);
            current = new Scene(sceneName);
            sceneLoaded?.Invoke(current, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
        public static void Destroy(GameObject obj) { Object.Destroy(obj); }
    }

    public class NetworkIdentity : MonoBehaviour { }
    public class NetworkConnection { }
}
