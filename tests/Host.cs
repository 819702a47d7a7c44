using System;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using ValheimFox;
using Xunit;

// The host is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimFox.Tests;

/// <summary>
/// Does the host's part as the example does: a fresh game at its start screen, with Jotunn and
/// the plugin loaded by the loader; disposing it quits the game.
/// </summary>
internal sealed class Host : IDisposable
{
    internal const float Frame = 0.02f;
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    internal readonly string Folder = Directory.CreateTempSubdirectory("fox-test").FullName;
    internal readonly FejdStartup Menu;
    /// <summary>All the console says while the host runs.</summary>
    internal readonly StringWriter Log = new();
    private readonly TextWriter console = Console.Out;

    internal Host(GraphicsDeviceType device = GraphicsDeviceType.Vulkan, Action beforeLoad = null)
    {
        Console.SetOut(Log);
        SystemInfo.graphicsDeviceType = device;
        Paths.ConfigPath = Folder;
        Menu = World.Boot(Folder);
        beforeLoad?.Invoke();
        PluginLoader.Load(Path.Combine(AppContext.BaseDirectory, "Jotunn.dll"), Path.Combine(AppContext.BaseDirectory, "ValheimFox.dll"));
        Run(1);
    }

    internal static void Run(int frames)
    {
        for (int i = 0; i < frames; i++) Engine.RunFrame(Frame);
    }

    internal Toggle Species(string name) => Menu.m_newCharacterPanel.transform.Find("CusomizationPanel/ValheimFoxSpecies/" + name).GetComponent<Toggle>();

    /// <summary>Creates a character in the creator, as a fox or a viking, and enters a world as it.</summary>
    internal Player Enter(bool fox = true)
    {
        Menu.NewCharacter();
        Species(fox ? "Fox" : "Viking").isOn = true;
        Menu.m_csNewCharacterName.text = "Vixen";
        var player = World.Enter(Menu.CreateCharacter());
        Run(2);
        return player;
    }

    internal static ItemDrop.ItemData Give(Player player, string item) => player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), 1);

    internal static BaseUnityPlugin Plugin => PluginLoader.Plugins["examplemodder.valheim.fox"];
    internal static FoxAvatar Avatar => (FoxAvatar)Plugin.GetType().GetField("avatar", Private).GetValue(Plugin);
    internal static FoxRig Rig => Avatar is { } avatar ? (FoxRig)typeof(FoxAvatar).GetField("rig", Private).GetValue(avatar) : null;
    internal static string Clip => Rig?.Animation;
    internal static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, Private).GetValue(owner);

    public void Dispose()
    {
        World.Shutdown();
        Input.heldKeys.Clear();
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        Directory.Delete(Folder, true);
        Console.SetOut(console);
    }
}
