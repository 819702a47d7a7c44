// The host example: does the game's and BepInEx's part with their stand-ins, loads Jotunn and
// the plugin, creates a fox in the character creator and plays it in a solo world.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

const float Frame = 0.02f;
var folder = Path.Combine(Path.GetTempPath(), "fox-example");
Directory.CreateDirectory(folder);
Paths.ConfigPath = folder;
var menu = World.Boot(folder);
PluginLoader.Load(Path.Combine(AppContext.BaseDirectory, "Jotunn.dll"), Path.Combine(AppContext.BaseDirectory, "ValheimFox.dll"));
Engine.RunFrame(Frame);

menu.NewCharacter();
menu.m_newCharacterPanel.transform.Find("CusomizationPanel/ValheimFoxSpecies/Fox").GetComponent<Toggle>().isOn = true;
Console.WriteLine($"Creator: Fox chosen; the preview is a fox: {menu.GetPreviewPlayer().m_customData.ContainsValue("fox")}");
menu.m_csNewCharacterName.text = "Vixen";
var player = World.Enter(menu.CreateCharacter());

foreach (var (gait, speed) in new[] { ("stands", 0f), ("walks", 1.5f), ("trots", 3.5f), ("runs", 6.5f) })
{
    Console.WriteLine($"The fox {gait}.");
    player.velocity = new Vector3(0f, 0f, speed);
    for (int frame = 1; frame <= 100; frame++)
    {
        Engine.RunFrame(Frame);
        if (frame % 50 != 0) continue;
        var hidden = player.GetVisual().GetComponentsInChildren<Renderer>(true).All(renderer => renderer.forceRenderingOff);
        var camera = GameCamera.instance.transform.position.y - player.transform.position.y;
        Console.WriteLine($"Clip: {Clip()}, native model hidden: {hidden}, camera height: {camera:0.00}");
    }
}
World.Shutdown();

// The clip the plugin's fox rig plays, read from its private state.
static string Clip()
{
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    var plugin = PluginLoader.Plugins["examplemodder.valheim.fox"];
    var avatar = plugin.GetType().GetField("avatar", Private).GetValue(plugin);
    var rig = avatar?.GetType().GetField("rig", Private).GetValue(avatar);
    return rig?.GetType().GetProperty("Animation", Private).GetValue(rig) as string ?? "none";
}
