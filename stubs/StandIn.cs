// Stand-in calls that let the example and the tests act as the engine: Frame advances time and runs
// every live behaviour's messages; Reset empties the world between runs (time goes on, as it does).
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StandIn
{
    // One frame: time moves by dt, then Start (once), Update, LateUpdate and OnGUI.
    public static void Frame(float dt = 1f / 60f)
    {
        Time.deltaTime = dt;
        Time.time += dt;
        Time.realtimeSinceStartup += dt;
        GUI.Drawn.Clear();
        foreach (var b in Running().Where(b => !b.started).ToList())
        {
            b.started = true;
            Object.Send(b, "Start");
        }
        foreach (var message in new[] { "Update", "LateUpdate", "OnGUI" })
            foreach (var b in Running().ToList())
                if (b != null && b.enabled && b.gameObject.activeInHierarchy) Object.Send(b, message);
    }

    public static void Frames(float seconds, float dt = 1f / 60f)
    {
        for (int i = Mathf.RoundToInt(seconds / dt); i > 0; i--) Frame(dt);
    }

    private static System.Collections.Generic.IEnumerable<MonoBehaviour> Running() =>
        Object.Live.OfType<MonoBehaviour>().Where(b => b.enabled && b.gameObject.activeInHierarchy);

    public static void Reset()
    {
        foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent is null).ToList()) Object.Destroy(go);
        Object.Live.Clear();
        Screen.width = 1920;
        Screen.height = 1080;
        UnityEngine.Random.Rng = new System.Random(1);
        GUI.Drawn.Clear();
        GUI.color = Color.white;
        Chainloader.PluginInfos.Clear();
        ModMenu.MenuApi.Entries.Clear();
        WalkieTalkie.Transmitted = 0;
    }
}
