/*
 * Shares fox form and animation between multiplayer clients through each player's ZDO. On the
 * owner, Publish packs the avatar's clip and generation into one integer and estimates the phase
 * rate per second. ClearLocal turns the form flag off again. UpdateRemotes gives each remote fox a
 * Replica that builds a FoxBody and FoxAvatar and plays back the latest snapshot. Replicas whose
 * player was not seen in the current frame are disposed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimFox;

// Each fox player's ZDO publishes its form and a clip/generation/phase
// snapshot at most every tenth of a second. Remote clients advance the
// phase briefly between snapshots.
internal sealed class FoxNetwork : IDisposable
{
    private const float PublishInterval = 0.1f;
    private const float MaxPredictionTime = 0.16f;
    private const int ClipBits = 8;
    private const int ClipMask = (1 << ClipBits) - 1;
    /// <summary>
    /// Clip and generation together take 24 bits, so the packed value stays at or below 16777215,
    /// the limit below which a float holds every integer exactly.
    /// </summary>
    private const int GenerationMask = (1 << (24 - ClipBits)) - 1;
    private const float MaxPhaseRate = 8f;
    private static readonly int FormKey = "example.valheim.fox.net.form".GetStableHashCode();
    private static readonly int PoseKey = "example.valheim.fox.net.pose".GetStableHashCode();
    private static readonly AccessTools.FieldRef<Character, ZNetView> NetworkView =
        AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

    private readonly Action<string> logWarning;
    private ZDO ownedFox;
    private int previousPose = -1;
    private float previousPhase;
    private float nextPublish;

    private sealed class Replica : IDisposable
    {
        private readonly Player player;
        private readonly Action<string> logWarning;
        private FoxBody body;
        private FoxAvatar avatar;
        private bool reportedFailure;
        private float retryAt;

        internal int SeenFrame { get; set; }
        /// <summary>
        /// An x of -1 means no pose has arrived yet; it decodes to clip -1.
        /// </summary>
        private Vector3 snapshot = new(-1f, 0f, 0f);
        private int pose = -1;
        private float receivedAt;

        internal Replica(Player player, Action<string> logWarning)
        {
            this.player = player;
            this.logWarning = logWarning;
        }

        internal void Update(ZDO zdo, float delta)
        {
            // After a failure, setup is retried one second later. No avatar is made on a dedicated
            // server or without a graphics device, and Update then stops at the null check.
            if (Time.time >= retryAt)
            {
                try
                {
                    if (body == null) { body = new FoxBody(player); }
                    if (avatar == null && !ZNet.instance.IsDedicated() &&
                        SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                    {
                        avatar = new FoxAvatar(player, null, 0.55f);
                        avatar.SetVisible(true);
                    }
                }
                catch (Exception error)
                {
                    avatar?.Dispose();
                    avatar = null;
                    retryAt = Time.time + 1f;
                    if (!reportedFailure)
                    {
                        reportedFailure = true;
                        logWarning($"Could not display a remote fox. Retrying. {error}");
                    }
                }
            }
            if (avatar == null) { return; }
            // Only finite, in-range values that differ from the last snapshot are accepted, and
            // each one restarts the prediction clock.
            if (zdo.GetVec3(PoseKey, out var value) && value.x >= 0f && value.x <= 16777215f &&
                float.IsFinite(value.y) && float.IsFinite(value.z) && value != snapshot)
            {
                snapshot = value;
                receivedAt = Time.time;
            }
            var encoded = (int)snapshot.x;
            // Example: a phase of 0.4 at a rate of 2, read 0.05 s after arrival, gives 0.5. At 0.3
            // s the time is clamped to 0.16, giving 0.72.
            var predictionTime = Mathf.Clamp(Time.time - receivedAt, 0f, MaxPredictionTime);
            var phase = Mathf.Clamp01(snapshot.y) + Mathf.Clamp(snapshot.z, 0f, MaxPhaseRate) * predictionTime;
            var clip = encoded < 0 ? -1 : encoded & ClipMask;
            // A changed packed value, whether a new clip or a new generation of the same clip,
            // tells the avatar to restart playback.
            avatar.UpdateReplica(clip, phase, encoded != pose, delta);
            pose = encoded;
        }

        public void Dispose()
        {
            avatar?.Dispose();
            body?.Dispose();
        }
    }

    private readonly Dictionary<Player, Replica> replicas = new();
    private readonly List<Player> unused = new();

    internal FoxNetwork(Action<string> logWarning) => this.logWarning = logWarning;

    internal static bool InWorld =>
        ZNet.instance && ZNetScene.instance && Game.instance &&
        ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected;

    internal static bool Owns(Player player)
    {
        var view = NetworkView(player);
        return view && view.IsOwner();
    }

    internal static bool IsRemoteFox(Player player) => InWorld &&
        player != Player.m_localPlayer && TryGetFox(player, out _);

    private static bool TryGetFox(Player player, out ZDO zdo)
    {
        var view = NetworkView(player);
        zdo = view && view.IsValid() ? view.GetZDO() : null;
        return zdo != null && zdo.GetBool(FormKey);
    }

    internal void Publish(Player player, FoxAvatar avatar, float delta)
    {
        var view = NetworkView(player);
        if (!view || !view.IsOwner())
        {
            return;
        }
        var zdo = view.GetZDO();
        // When the player's ZDO changes, the old one's form flag is cleared and tracking is reset
        // before anything is published on the new one.
        if (zdo != ownedFox)
        {
            ClearLocal();
            ownedFox = zdo;
        }

        var (clip, generation, phase, looping) = avatar.Playback;
        // Example: clip 3 with generation 5 packs to (5 << 8) | 3 = 1283.
        var encoded = ((generation & GenerationMask) << ClipBits) | clip;
        var changed = encoded != previousPose;
        // The slope is zero on a pose change because the two phases belong to different playbacks.
        // A looping wrap from 0.95 to 0.05 gives -0.9, corrected to 0.1.
        var slope = changed ? 0f : phase - previousPhase;
        if (looping && slope < -0.5f)
        {
            slope++;
        }
        var rate = delta > 0f ? Mathf.Clamp(slope / delta, 0f, MaxPhaseRate) : 0f;
        previousPose = encoded;
        previousPhase = phase;
        // A pose change publishes at once; otherwise the values are written at most once per
        // PublishInterval.
        if (!changed && Time.time < nextPublish) { return; }
        zdo.Set(PoseKey, new Vector3(encoded, phase, rate));
        zdo.Set(FormKey, true);
        nextPublish = Time.time + PublishInterval;
    }

    internal void ClearLocal()
    {
        // Only the current owner writes the flag. A ZDO that is invalid or now owned elsewhere is
        // left unchanged.
        if (ownedFox != null && ownedFox.IsValid() && ownedFox.IsOwner())
        {
            ownedFox.Set(FormKey, false);
        }
        ownedFox = null;
        previousPose = -1;
        nextPublish = 0f;
    }

    internal void UpdateRemotes(float delta)
    {
        // Leaving the world disposes every replica.
        if (!InWorld)
        {
            ClearRemotes();
            return;
        }
        var frame = Time.frameCount;
        foreach (var candidate in Player.GetAllPlayers())
        {
            if (!candidate || candidate == Player.m_localPlayer || !TryGetFox(candidate, out var zdo))
            {
                continue;
            }
            if (!replicas.TryGetValue(candidate, out var replica))
            {
                replica = new Replica(candidate, logWarning);
                replicas.Add(candidate, replica);
            }
            // Each replica is stamped with the current frame so the sweep below can find players
            // that are gone or are no longer foxes.
            replica.SeenFrame = frame;
            replica.Update(zdo, delta);
        }
        foreach (var (player, replica) in replicas)
        {
            if (replica.SeenFrame != frame)
            {
                unused.Add(player);
            }
        }
        // Removals are collected first because the dictionary cannot change while it is being
        // enumerated.
        foreach (var player in unused)
        {
            replicas[player].Dispose();
            replicas.Remove(player);
        }
        unused.Clear();
    }

    private void ClearRemotes()
    {
        foreach (var replica in replicas.Values)
        {
            replica.Dispose();
        }
        replicas.Clear();
    }

    public void Dispose()
    {
        ClearLocal();
        ClearRemotes();
    }
}
