// A stand-in for the host game: the camera, messages, input, texts, helpers and asset
// references, each as plain state that the host example and the tests read and set.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;

    /// <summary>Each frame the camera stands over the local player at the base offset.</summary>
    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (player) transform.position = player.transform.position + GetCameraBaseOffset(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 GetCameraBaseOffset(Player player) => new(0f, player.IsCrouching() ? 1.2f : 1.6f, 0f);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance;
    /// <summary>Every message shown, in order.</summary>
    public readonly List<string> messages = new();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text)
    {
        messages.Add(text);
        Debug.Log($"Message ({type}): {text}");
    }
}

public class ZInput
{
    public static ZInput instance;
    /// <summary>Whether the player plays with a gamepad.</summary>
    public bool gamepadActive;
    private readonly Dictionary<string, KeyCode> buttons = new();

    public void AddButton(string name, KeyCode key) => buttons[name] = key;
    public static bool GetButton(string name) => instance != null && instance.buttons.TryGetValue(name, out var key) && Input.GetKey(key);
    public static bool IsGamepadActive() => instance != null && instance.gamepadActive;
}

public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> words = new();

    public void AddWord(string key, string value) => words[key] = value;

    /// <summary>Turns each $token into its text; an unknown token stays as it is.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", token => words.TryGetValue(token.Groups[1].Value, out var word) ? word : token.Value);
}

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    /// <summary>Finds a descendant, not the parent itself, by name.</summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        var open = Children(aParent);
        while (open.Count > 0)
        {
            var next = open[0];
            open.RemoveAt(0);
            if (next.name == aName) return next;
            if (searchType == IterativeSearchType.DepthFirst) open.InsertRange(0, Children(next));
            else open.AddRange(Children(next));
        }
        return null;
    }

    private static List<Transform> Children(Transform parent) => Enumerable.Range(0, parent.childCount).Select(parent.GetChild).ToList();

    public static Camera GetMainCamera() => Camera.main;
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");
}

namespace SoftReferenceableAssets
{
    public enum LoadResult { Success, Failure }

    /// <summary>A reference by name to one of the game's assets, held from Load until Release.</summary>
    public struct SoftReference<T> where T : Object
    {
        private readonly string m_name;
        private T m_asset;

        public SoftReference(string name)
        {
            m_name = name;
            m_asset = null;
        }

        public bool IsValid => m_name != null;
        public T Asset => m_asset;

        public LoadResult Load()
        {
            m_asset = ZNetScene.instance ? ZNetScene.instance.GetPrefab(m_name) as T : null;
            return m_asset ? LoadResult.Success : LoadResult.Failure;
        }

        public void Release() => m_asset = null;
    }
}
