/*
 * Shows a fox model on the main menu's preview player. Show creates the component lazily, and only
 * when it is asked to make the model visible, so hiding never builds anything. Create loads the
 * game's Deer prefab through Jotunn's AssetManager to obtain the creature shader, then builds a
 * FoxAvatar framed for the menu. On any failure it logs a warning, releases what it acquired and
 * returns null. The avatar and the prefab reference live until the player object is destroyed.
 */
using Jotunn.Managers;
using SoftReferenceableAssets;
using System;
using UnityEngine;

namespace ValheimFox;

internal sealed class FoxMenuPreview : MonoBehaviour
{
    private FoxAvatar avatar;
    private SoftReference<GameObject> shaderSource;

    internal static void Show(Player player, bool visible)
    {
        var preview = player.GetComponent<FoxMenuPreview>();
        if (!preview && visible)
        {
            preview = Create(player);
        }
        if (preview)
        {
            preview.avatar.SetVisible(visible);
        }
    }

    private static FoxMenuPreview Create(Player player)
    {
        // sourceLoaded ensures the catch releases the reference only after Load has succeeded.
        var source = default(SoftReference<GameObject>);
        var sourceLoaded = false;
        FoxAvatar avatar = null;

        try
        {
            var assets = AssetManager.Instance;
            if (!assets.IsReady())
            {
                throw new InvalidOperationException("The game's assets are still loading.");
            }

            source = assets.GetSoftReference<GameObject>("Deer");
            if (!source.IsValid || source.Load() != LoadResult.Success)
            {
                throw new InvalidOperationException("Could not load the game's animal material.");
            }
            sourceLoaded = true;
            var shader = FoxAvatar.FindCreatureShader(source.Asset);
            if (!shader)
            {
                throw new InvalidOperationException("The game's animal shader is unavailable.");
            }

            avatar = new FoxAvatar(player, shader, 1f);
            avatar.FrameMenuPreview();
            var preview = player.gameObject.AddComponent<FoxMenuPreview>();
            preview.avatar = avatar;
            preview.shaderSource = source;
            return preview;
        }
        catch (Exception error)
        {
            avatar?.Dispose();
            if (sourceLoaded)
            {
                source.Release();
            }
            Debug.LogWarning($"Valheim Fox could not render the character preview. {error}");
            return null;
        }
    }

    private void LateUpdate()
    {
        // Unscaled time keeps the preview animating whatever Time.timeScale is.
        avatar?.UpdatePreview(Time.unscaledDeltaTime);
    }

    private void OnDestroy()
    {
        avatar?.Dispose();
        if (shaderSource.IsValid)
        {
            shaderSource.Release();
        }
    }
}
