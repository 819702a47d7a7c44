/*
 * Gives the player a key-triggered pulse that highlights nearby wildlife through walls for a few
 * seconds. ReadInput turns the bound key into a single press and starts a pulse through TryPulse,
 * which enforces the cooldown. Update, while a pulse lasts, fades the highlight colour and refills
 * a camera command buffer every 0.15 s with draws of each matching creature's renderers, all using
 * one shared material. EnsureCamera creates that material on first use and keeps the buffer
 * attached to the current main camera, and Clear and Dispose detach it.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using BepInEx.Configuration;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace ValheimFox;

internal sealed class FoxScent : IDisposable
{
    private const float Range = 30f;
    private const float Duration = 4f;
    private const float Cooldown = 15f;
    private const Rendering.CameraEvent RenderEvent = Rendering.CameraEvent.BeforeImageEffects;
    /// <summary>
    /// Prefab name hashes, compared against the prefab hash stored in each creature's ZDO.
    /// </summary>
    private static readonly HashSet<int> Wildlife = new()
    {
        "Deer".GetStableHashCode(), "Boar".GetStableHashCode(), "Hare".GetStableHashCode(), "Wolf".GetStableHashCode(),
        "Lox".GetStableHashCode(), "Asksvin".GetStableHashCode(), "Bear".GetStableHashCode(), "Moose".GetStableHashCode()
    };
    private readonly ButtonConfig input;
    private readonly Action<string> warning;
    private readonly List<Renderer> renderers = new();
    private Camera? camera;
    private Material? highlight;
    private Rendering.CommandBuffer? drawing;
    /// <summary>
    /// endsAt is 0 when no pulse is active, and Clear uses that as its quick-exit check.
    /// </summary>
    private float endsAt;
    private float nextReadyAt;
    private float nextScanAt;
    private bool keyHeld;

    internal FoxScent(string pluginId, ConfigFile config, Action<string> warning)
    {
        this.warning = warning;
        input = new ButtonConfig
        {
            Name = "FoxScent",
            Config = config.Bind("Controls", "Scent pulse", KeyCode.N, "Key for the fox's wildlife scent pulse."),
            ActiveInGUI = false, ActiveInCustomGUI = false
        };
        InputManager.Instance.AddButton(pluginId, input);
    }

    internal void ReadInput(Player player)
    {
        bool held = ZInput.instance != null && ZInput.GetButton(input.Name);
        // True only on the frame the key goes down, so holding the key does not retrigger the
        // pulse.
        bool pressed = held && !keyHeld;
        keyHeld = held;
        if (pressed && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() && !player.IsSleeping())
            TryPulse(player);
    }

    internal void Update(Player player)
    {
        if (player.IsDead() || player.IsTeleporting() || player.InCutscene() || player.IsSleeping())
        {
            Clear();
            return;
        }
        if (endsAt <= Time.time)
        {
            Clear();
            return;
        }
        if (!EnsureCamera())
        {
            Clear();
            return;
        }
        // The colour fades over the last 0.6 s. With 0.3 s left, fade is 0.5 and alpha is 0.27.
        float fade = Mathf.Clamp01((endsAt - Time.time) / 0.6f);
        highlight!.color = new Color(1f, 0.65f, 0.3f, 0.54f * fade);
        // The draw list is refilled at most every 0.15 s, which picks up creatures that come into
        // range or leave it.
        if (Time.time >= nextScanAt)
        {
            Rebuild(player);
            nextScanAt = Time.time + 0.15f;
        }
    }

    private void TryPulse(Player player)
    {
        if (Time.time < nextReadyAt)
        {
            // The seconds are rounded up, so 3.2 s remaining shows as "4s".
            player.Message(MessageHud.MessageType.TopLeft, $"Scent ready in {Mathf.CeilToInt(nextReadyAt - Time.time)}s");
            return;
        }
        if (!EnsureCamera()) return;
        endsAt = Time.time + Duration;
        // The cooldown runs from the start of the pulse, so after the 4 s highlight there are 11 s
        // more to wait.
        nextReadyAt = Time.time + Cooldown;
        nextScanAt = Time.time + 0.15f;
        int found = Rebuild(player);
        player.Message(MessageHud.MessageType.TopLeft, found > 0 ? "Following scents" : "No nearby wildlife");
    }

    private bool EnsureCamera()
    {
        Camera? main = Utils.GetMainCamera();
        if (!main) return false;
        if (!highlight)
        {
            Shader shader = Shader.Find("Hidden/Internal-Colored")!;
            if (!shader || !shader.isSupported)
            {
                warning("Valheim Fox could not load the scent highlight shader.");
                return false;
            }
            // Alpha blending with depth testing set to Always and no depth writes draws the
            // highlight over whatever stands in front of the creature.
            highlight = new Material(shader) { name = "Fox scent highlight", hideFlags = HideFlags.HideAndDontSave };
            highlight.SetInt("_SrcBlend", (int)Rendering.BlendMode.SrcAlpha);
            highlight.SetInt("_DstBlend", (int)Rendering.BlendMode.OneMinusSrcAlpha);
            highlight.SetInt("_ZWrite", 0);
            highlight.SetInt("_ZTest", (int)Rendering.CompareFunction.Always);
            highlight.SetInt("_Cull", (int)Rendering.CullMode.Back);
        }
        // When the main camera changes, the buffer moves to the new camera, and nextScanAt is
        // reset so the next Update refills it at once.
        if (camera != main)
        {
            ClearCamera();
            camera = main;
            drawing ??= new Rendering.CommandBuffer { name = "Fox wildlife scent" };
            camera!.AddCommandBuffer(RenderEvent, drawing);
            nextScanAt = 0f;
        }
        return true;
    }

    private int Rebuild(Player player)
    {
        // Emptied first, so creatures that no longer qualify stop being drawn.
        drawing!.Clear();
        int highlighted = 0;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!CanHighlight(character, player.transform.position)) continue;
            GameObject? visual = character.GetVisual();
            if (!visual) continue;
            renderers.Clear();
            visual!.GetComponentsInChildren(false, renderers);
            bool found = false;
            foreach (Renderer renderer in renderers)
            {
                if (!renderer.enabled || renderer.forceRenderingOff) continue;
                Mesh? mesh = renderer switch
                {
                    SkinnedMeshRenderer skinned => skinned.sharedMesh,
                    MeshRenderer when renderer.TryGetComponent(out MeshFilter filter) => filter.sharedMesh,
                    _ => null
                };
                if (!mesh) continue;
                // One draw per submesh, so multi-material meshes are covered completely. A
                // character counts once, however many renderers it has.
                for (int part = 0; part < mesh!.subMeshCount; part++) drawing.DrawRenderer(renderer, highlight!, part);
                found = true;
            }
            if (found) highlighted++;
        }
        renderers.Clear();
        return highlighted;
    }

    private static bool CanHighlight(Character character, Vector3 origin)
    {
        if (!character || character.IsPlayer() || character.IsDead() || character.IsTamed() ||
            (character.transform.position - origin).sqrMagnitude > Range * Range) return false;
        ZNetView view = character.GetComponent<ZNetView>();
        return view && view.IsValid() && Wildlife.Contains(view.GetZDO().GetPrefab());
    }

    private void ClearCamera()
    {
        if (camera && drawing != null) camera!.RemoveCommandBuffer(RenderEvent, drawing);
        camera = null; drawing?.Clear();
    }

    /// <summary>
    /// Returns early when no pulse is active and no camera holds the buffer, so calling it every
    /// frame costs little.
    /// </summary>
    internal void Clear()
    {
        if (endsAt == 0f && !camera) return;
        endsAt = 0f; ClearCamera();
    }

    public void Dispose()
    {
        // Clear detaches the buffer from the camera before it is disposed.
        Clear();
        drawing?.Dispose();
        if (highlight) UnityEngine.Object.Destroy(highlight);
    }
}
