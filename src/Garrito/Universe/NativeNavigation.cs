using UnityEngine;
using UnityEngine.SceneManagement;

namespace Garrito.Universe {
// Scene switches between the worlds; what the next scene should open is handed on here.
public static class NativeNavigation {
    static AsyncOperation loading;
    public static bool Busy => loading != null && !loading.isDone;
    public static string CityEntry { get; set; } = "square";
    public static string WorldId { get; set; }
    public static void Go(string sceneName) {
        if(Busy) return;
        loading = SceneManager.LoadSceneAsync(sceneName);
    }
}
}
