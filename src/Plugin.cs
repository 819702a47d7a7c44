/*
 * Game plugin that turns the local player into a fox when the character's custom data marks it as
 * one. Each LateUpdate it follows the current local player, builds a FoxAvatar and FoxBody once
 * the player qualifies, then updates, publishes and scents them. It releases them when the player
 * changes or stops qualifying. Harmony postfixes feed attack starts and hits into the avatar and
 * lower the camera for the fox. A failed activation is not retried until the local player object
 * changes.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimFox
{
    [BepInPlugin(Id, "Valheim Fox", "0.5.6")]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.3")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        private const string Id = "examplemodder.valheim.fox";
        private const string SpeciesKey = Id + ".species";
        /// <summary>
        /// Reads Humanoid's private m_currentAttack field, which is passed to the avatar when an
        /// attack starts.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        private static Plugin instance;
        private Harmony patches;
        private FoxNetwork network;
        private FoxScent scent;
        private Player player;
        private FoxAvatar avatar;
        private FoxBody body;
        /// <summary>
        /// Set after a failed build; blocks further attempts until LateUpdate sees a different
        /// local player.
        /// </summary>
        private bool activationFailed;
        private void Awake()
        {
            instance = this;
            network = new FoxNetwork(message => Logger.LogWarning(message));
            // Scent is only created when a graphics device exists, so every later use checks it
            // for null.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) scent = new FoxScent(Id, Config, message => Logger.LogWarning(message));
            patches = new Harmony(Id);
            patches.Patch(
                AccessTools.Method(typeof(GameCamera), "GetCameraBaseOffset"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(LowerFoxCamera)));
            patches.Patch(
                AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterAttackStarted)));
            patches.Patch(
                AccessTools.Method(typeof(Attack), nameof(Attack.OnAttackTrigger)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterAttackContact)));
            // These helpers receive the same Harmony instance, so UnpatchAll(Id) in OnDestroy
            // removes their patches too.
            BiteProgression.Initialize(patches);
            FoxAttackOrigins.Initialize(patches);
            FoxCreator.Initialize(patches);
            FoxFootsteps.Initialize(patches);
            Logger.LogInfo("Valheim Fox ready. Fox is available during character creation.");
        }

        private void Update()
        {
            if (scent != null && player && IsActiveFox(player)) scent.ReadInput(player);
        }

        private void LateUpdate()
        {
            Player local = Player.m_localPlayer;
            // A new local player, or one that is gone while an avatar exists, releases the old fox
            // and clears the failure flag.
            if (player != local || (!local && avatar != null))
            {
                ReleaseFox();
                activationFailed = false;
                player = local;
            }
            // Remote players are updated even when the local player cannot be a fox.
            network.UpdateRemotes(Time.deltaTime);
            if (!CanPlayFox(player))
            {
                ReleaseFox();
                return;
            }
            // During the intro the avatar is kept but not updated.
            if (player.InIntro()) return;
            if (IsFoxCharacter(player))
            {
                // A fox is never built while the player is dead.
                if (avatar == null && !activationFailed && !player.IsDead()) TryActivate(player);
                if (avatar != null)
                {
                    avatar.Update(Time.deltaTime);
                    network.Publish(player, avatar, Time.deltaTime);
                    scent?.Update(player);
                }
            }
            else if (avatar != null) ReleaseFox();
        }

        /// <summary>
        /// Requires the local player, in a world, owned by this client, with a loaded profile.
        /// </summary>
        private static bool CanPlayFox(Player candidate) => candidate && candidate == Player.m_localPlayer && FoxNetwork.InWorld && FoxNetwork.Owns(candidate) && Game.instance.GetPlayerProfile() != null;

        /// <summary>
        /// Only the exact value "fox" under SpeciesKey counts; a missing key means a normal
        /// character.
        /// </summary>
        internal static bool IsFoxCharacter(Player candidate) => candidate.m_customData.TryGetValue(SpeciesKey, out string species) && species == "fox";

        internal static bool IsActiveFox(Player candidate) => instance && instance.player == candidate && instance.avatar?.Visible == true && CanPlayFox(candidate) && IsFoxCharacter(candidate);

        internal static FoxFootsteps ActiveFootsteps => instance && instance.player && IsActiveFox(instance.player) ? instance.avatar.Footsteps : null;

        internal static bool TryGetAttackGrip(Player player, ItemDrop.ItemData weapon, bool melee, out Transform mouth, out Transform origin)
        {
            mouth = null;
            origin = null;
            if (weapon == null || !IsActiveFox(player)) return false;
            ItemDrop unarmed = player.m_unarmedWeapon;
            // A grip is returned only for an unarmed melee attack, or when a weapon is held in the
            // mouth and it is the current weapon.
            if (!(melee && unarmed && weapon == unarmed.m_itemData) && (!instance.avatar.HasMouthWeapon || weapon != player.GetCurrentWeapon())) return false;
            mouth = instance.avatar.MouthGrip;
            origin = instance.avatar.AttackOrigin;
            return mouth && origin;
        }

        internal static void SetSpeciesForNewCharacter(Player preview, bool fox)
        {
            if (fox) preview.m_customData[SpeciesKey] = "fox";
            else preview.m_customData.Remove(SpeciesKey);
        }

        internal static void SaveFoxCharacter(Player candidate)
        {
            // A failed save is logged and shown to the player instead of being thrown.
            try { Game.instance.SavePlayerProfile(false); }
            catch (Exception error)
            {
                instance.Logger.LogWarning($"Could not save the fox character immediately. The next character save will retry. {error}");
                candidate.Message(MessageHud.MessageType.Center, "Character save failed. Fox changes will save next time.");
            }
        }

        private bool TryActivate(Player candidate)
        {
            try
            {
                avatar = new FoxAvatar(candidate);
                body = new FoxBody(candidate);
                avatar.SetVisible(true);
                activationFailed = false;
                return true;
            }
            catch (Exception error)
            {
                // Clears anything built before the exception, such as an avatar created before
                // FoxBody failed.
                ReleaseFox();
                activationFailed = true;
                Logger.LogError(error);
                candidate.Message(MessageHud.MessageType.Center, "Fox form could not load");
                return false;
            }
        }

        private static void AfterAttackStarted(Humanoid __instance, bool __1, bool __result)
        {
            // __result is false when no attack started. Only the tracked local player's attacks
            // reach the avatar, and __1 is forwarded as the secondary flag.
            if (!__result || !instance || instance.avatar == null || !instance.player || __instance != instance.player) return;
            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            ItemDrop unarmed = instance.player.m_unarmedWeapon;
            instance.avatar.OnAttackStarted(CurrentAttack(__instance), weapon, __1, unarmed && weapon == unarmed.m_itemData);
        }

        private static void AfterAttackContact(Attack __instance)
        {
            if (instance) instance.avatar?.OnAttackContact(__instance);
        }

        private static void LowerFoxCamera(Player __0, ref Vector3 __result)
        {
            // Lowers the camera by 0.68 but keeps it at least 0.65 high. A height of 2.0 becomes
            // 1.32, and 1.0 becomes 0.65. It does not apply while attached or in bed.
            if (instance && instance.player == __0 && instance.avatar?.Visible == true && !__0.IsAttached() && !__0.InBed())
                __result.y = Mathf.Max(0.65f, __result.y - 0.68f);
        }

        private void OnDestroy()
        {
            ReleaseFox();
            scent?.Dispose();
            network?.Dispose();
            BiteProgression.Unsubscribe();
            patches?.UnpatchAll(Id);
            if (instance == this) instance = null;
        }

        private void ReleaseFox()
        {
            // The null checks let this run when nothing is active; the body is released before the
            // avatar, and then both references are cleared.
            network?.ClearLocal();
            scent?.Clear();
            body?.Dispose();
            body = null;
            avatar?.Dispose();
            avatar = null;
        }
    }
}
