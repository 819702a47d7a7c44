/*
 * Replaces the player's normal model with a fox rig and drives it every frame. Showing the fox
 * switches off the mesh renderers under the player's own visual. Only the renderers this code
 * switched off are recorded, so hiding the fox turns back on exactly those. Update picks one
 * animation in a fixed order: forced states such as death, sleep or swimming first, then any
 * weapon animation, then movement. Equipment updates and a rescan of hidden renderers, run at most
 * every 0.2 seconds, follow the animation. The constructor leaves the rig inactive; nothing moves
 * until SetVisible(true) is called.
 */
using System.Collections.Generic;
using Jotunn.Extensions;
using UnityEngine;

namespace ValheimFox
{
    internal sealed class FoxAvatar : System.IDisposable
    {
        private const string CreatureShaderName = "Custom/Creature";
        private readonly Player player;
        private readonly ZNetView seatView;
        private readonly GameObject nativeVisual;
        private readonly FoxRig rig;
        private readonly FoxWeaponGrip weaponGrip;
        private readonly FoxWeaponAnimation weaponAnimation;
        private readonly FoxArmor armor;
        /// <summary>
        /// Renderers this class switched off. A renderer that was already off is never added, so
        /// hiding the fox never turns on a renderer that other code had disabled.
        /// </summary>
        private readonly HashSet<Renderer> hidden = new HashSet<Renderer>();
        /// <summary>
        /// Reused buffer for GetComponentsInChildren; it is cleared after every scan so it does not
        /// hold references between scans.
        /// </summary>
        private readonly List<Renderer> renderers = new List<Renderer>();
        /// <summary>
        /// Seconds until the next renderer rescan. Setting it to 0 forces a rescan on the next
        /// UpdateRendering call.
        /// </summary>
        private float scanTimer;
        private bool wasAirborne;
        private bool unarmedAttack;
        private bool restartBite;
        /// <summary>
        /// Seconds left in the landing window. Touching down sets it to 0.25, and each Update
        /// counts it toward 0.
        /// </summary>
        private float landing;
        /// <summary>
        /// Last chosen gait, kept so SelectMovement can use lower thresholds for staying in a gait
        /// than for entering it.
        /// </summary>
        private string gait = "idle";
        internal bool Visible { get; private set; }
        internal bool HasMouthWeapon => weaponGrip.HasWeapon;
        internal Transform MouthGrip => rig.MouthGrip;
        internal Transform AttackOrigin { get; }
        internal FoxFootsteps Footsteps { get; }
        internal (int clip, int generation, float phase, bool loops) Playback => rig.Playback;

        internal FoxAvatar(Player player, Shader shader = null, float albedoMultiplier = 0.55f)
        {
            this.player = player;
            seatView = player.GetComponent<ZNetView>();
            nativeVisual = player.GetVisual();
            // Throws when there is no separate visual object; Plugin.TryActivate catches this and
            // stops retrying.
            if (!nativeVisual || nativeVisual == player.gameObject) throw new System.InvalidOperationException("Could not find the player model.");
            // Shader lookup order is the caller's shader, then the creature shader found on the
            // Deer prefab, then Shader.Find by name. The result can still be null.
            if (!shader) shader = FindCreatureShader(ZNetScene.instance ? ZNetScene.instance.GetPrefab("Deer") : null) ?? Shader.Find(CreatureShaderName);
            rig = FoxRig.Create(player.transform, nativeVisual.layer, shader, albedoMultiplier);
            AttackOrigin = new GameObject("ValheimFoxAttackOrigin") { layer = rig.Root.layer }.transform;
            AttackOrigin.SetParent(rig.Root.transform, false);
            VisEquipment equipment = player.GetComponent<VisEquipment>();
            weaponGrip = new FoxWeaponGrip(equipment, rig.MouthGrip);
            armor = new FoxArmor(equipment, rig);
            weaponAnimation = new FoxWeaponAnimation(player.GetComponentInChildren<Animator>());
            Footsteps = FoxFootsteps.Create(player, rig.Root.transform);
            // The rig starts hidden and only appears through SetVisible(true).
            rig.Root.SetActive(false);
        }

        /// <summary>
        /// Returns the first supported shader named CreatureShaderName on any skinned mesh,
        /// inactive children included. Returns null when the source is missing or no such shader is
        /// found.
        /// </summary>
        internal static Shader FindCreatureShader(GameObject source)
        {
            if (!source) return null;
            foreach (SkinnedMeshRenderer renderer in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                foreach (Material material in renderer.sharedMaterials)
                    if (material && material.shader && material.shader.name == CreatureShaderName && material.shader.isSupported) return material.shader;
            }
            return null;
        }
        internal void SetVisible(bool visible)
        {
            // Does nothing if the state is unchanged, or if asked to show a rig whose root has
            // been destroyed.
            if (Visible == visible || (visible && !rig.Root))
                return;
            Visible = visible;
            if (rig.Root)
                rig.Root.SetActive(visible);
            if (visible)
            {
                HideVikingRenderers();
                // Renderers were just hidden, so the next rescan waits 0.2 seconds.
                scanTimer = 0.2f;
                wasAirborne = false;
                landing = 0f;
            }
            else
            {
                // Hiding drops weapon and armor visuals, then turns back on only the renderers
                // recorded in hidden and still alive.
                weaponAnimation.Clear();
                weaponGrip.Clear();
                armor.Dispose();
                foreach (Renderer renderer in hidden)
                    if (renderer)
                        renderer.forceRenderingOff = false;
                hidden.Clear();
            }
        }

        internal void Update(float delta)
        {
            if (!Visible)
                return;
            UpdateFacing();
            Vector3 velocity = player.GetVelocity();
            float speed = new Vector2(velocity.x, velocity.z).magnitude;
            // Swimming, riding or sitting on something, and debug flight do not count as airborne,
            // so they never start fall or landing animations.
            bool airborne = !player.IsOnGround() && !player.IsSwimming() && !player.IsAttached() && !player.IsDebugFlying();
            // Landing only starts on the frame the player goes from airborne to on the ground. At
            // 60 fps the 0.25-second window lasts about 15 frames.
            if (wasAirborne && !airborne && player.IsOnGround()) landing = 0.25f;
            wasAirborne = airborne;
            landing = Mathf.Max(0f, landing - delta);
            string animation; float speedScale;
            (animation, speedScale) = SelectPriorityAnimation(speed, airborne);
            float phase = 0f; bool restart;
            // A weapon animation is used only when no forced state applies. It sets its own phase
            // instead of advancing with time.
            if (animation == null && weaponAnimation.TrySample(out animation, out phase, out restart))
                rig.Sample(animation, phase, delta, restart);
            else
            {
                if (animation == null) (animation, speedScale) = SelectMovement(velocity.y, speed, airborne);
                // Draw progress maps onto the first 30% of the clip. For example, a half-drawn bow
                // gives phase 0.5 × 0.3 = 0.15.
                if (animation == "bow_draw")
                {
                    phase = Mathf.Clamp01(player.GetAttackDrawPercentage()) * 0.3f;
                    rig.Sample(animation, phase, delta, false);
                }
                else
                {
                    bool bite = animation == "bite";
                    (float from, float to) = rig.Play(animation, speedScale, delta, bite && restartBite);
                    if (bite) restartBite = false;
                    // Footsteps get the playback range from this frame, but only while horizontal
                    // speed is above 0.15.
                    if (speed > 0.15f) Footsteps?.Update(animation, from, to);
                }
            }
            // For clips played over time the phase is still 0 here; only sampled animations pass a
            // real phase.
            UpdateEquipment(animation, phase, delta);
        }

        /// <summary>
        /// Plays a given clip id and phase instead of reading player state. If the rig cannot
        /// sample that clip, it falls back to death or idle. This method does not check Visible.
        /// </summary>
        internal void UpdateReplica(int clipId, float phase, bool restart, float delta)
        {
            UpdateFacing();
            if (!rig.SampleReplica(clipId, phase, delta, restart))
                rig.Play(player.IsDead() ? "death" : "idle", 1f, delta, false);
            UpdateEquipment(rig.Animation, rig.Playback.phase, delta);
        }

        /// <summary>
        /// Copies only the yaw of the native visual, so the fox stays upright whatever tilt that
        /// visual has.
        /// </summary>
        private void UpdateFacing() => rig.Root.transform.rotation = Quaternion.Euler(0f, nativeVisual.transform.eulerAngles.y, 0f);

        private void UpdateEquipment(string animation, float phase, float delta)
        {
            bool alive = !player.IsDead();
            // When the grip reports a change, scanTimer drops to 0. UpdateRendering then rescans
            // in this same call, so the weapon's renderers change state this frame.
            if (alive ? weaponGrip.Update(animation, phase, delta) : weaponGrip.Clear()) scanTimer = 0f;
            armor.Update(alive, delta);
            UpdateRendering(delta);
        }

        /// <summary>
        /// Menu preview: plays only idle, with no facing, equipment or movement logic.
        /// </summary>
        internal void UpdatePreview(float delta)
        {
            if (!Visible)
                return;
            UpdateRendering(delta);
            rig.Play("idle", 1f, delta, false);
        }
        internal void FrameMenuPreview()
        {
            // Multiplies the current scale, so every extra call grows the rig again (1.45 × 1.45 ≈
            // 2.1).
            rig.Root.transform.localScale *= 1.45f;
            rig.Root.transform.localRotation = Quaternion.Euler(0f, -32f, 0f);
        }

        private void UpdateRendering(float delta)
        {
            scanTimer -= delta;
            if (scanTimer > 0f)
                return;
            HideVikingRenderers();
            scanTimer = 0.2f;
        }

        /// <summary>
        /// An unarmed attack drives the bite through SelectPriorityAnimation. Any other attack with
        /// both an attack and an item starts a weapon animation, marked as airborne when the player
        /// is off the ground.
        /// </summary>
        internal void OnAttackStarted(Attack attack, ItemDrop.ItemData item, bool secondary, bool unarmed)
        {
            unarmedAttack = unarmed;
            restartBite = unarmed;
            if (unarmed || attack == null || item == null) weaponAnimation.Clear();
            else weaponAnimation.Begin(attack, item, secondary, !player.IsOnGround());
        }

        internal void OnAttackContact(Attack attack) => weaponAnimation.OnContact(attack);

        /// <summary>
        /// The first matching rule wins, so death overrides sleep, sitting overrides swimming, and
        /// so on.
        /// </summary>
        private (string Animation, float Speed) SelectPriorityAnimation(float speed, bool airborne)
        {
            if (player.IsDead()) return ("death", 1f);
            if (player.IsSleeping() || player.InBed()) return ("sleep", 1f);
            if (player.IsRiding() || player.IsAttached()) return ("sit", 1f);
            // Swim speed is half the ground speed, clamped to 0.45 to 1.5. A speed of 1 gives 0.5,
            // and a speed of 4 gives 1.5.
            if (player.IsSwimming()) return ("swim", Mathf.Clamp(speed / 2f, 0.45f, 1.5f));
            if (player.InDodge()) return ("scurry", 1.5f);
            if (player.IsStaggering()) return ("stagger", 1f);
            if (unarmedAttack && player.InAttack()) return ("bite", 1.35f);
            if (!airborne)
            {
                bool sittingEmote = seatView && seatView.GetZDO()?.GetString(ZDOVars.s_emote, "") == "sit";
                // While the sit emote is active, sit_down plays until its clip ends, then sit_idle
                // loops.
                if (sittingEmote) return (rig.Animation == "sit_idle" || (rig.Animation == "sit_down" && rig.ClipFinished) ? "sit_idle" : "sit_down", 1f);
                // After the emote ends, a fox that is sitting, or at least 75% through sitting
                // down, plays sit_up until it finishes. It plays at 4.5× when the player is moving
                // or trying to move.
                if (rig.Animation == "sit_idle" || (rig.Animation == "sit_down" && rig.Playback.phase >= 0.75f) || (rig.Animation == "sit_up" && !rig.ClipFinished)) return ("sit_up", player.GetMoveDir().sqrMagnitude > 0.01f || speed > 0.35f ? 4.5f : 1f);
            }
            return (null, 0f);
        }

        private (string Animation, float Speed) SelectMovement(float verticalSpeed, float speed, bool airborne)
        {
            if (player.IsDrawingBow() && !airborne)
            {
                if (speed > 0.2f) return ("bow_aim_walk", Mathf.Clamp(speed / 1.8f, 0.35f, 1.6f));
                return (player.GetAttackDrawPercentage() < 0.95f ? "bow_draw" : "bow_aim", 1f);
            }
            if (player.IsBlocking())
                return speed > 0.15f ? ("guard_walk", Mathf.Clamp(speed / 1.8f, 0.35f, 1.6f)) : ("guard", 1f);
            if (airborne) return (verticalSpeed < -0.35f ? "jump_fall" : "jump_air", 1f);
            if (landing > 0f && speed < 3f) return ("jump_land", 1.5f);
            if (player.IsCrouching()) return speed >= 0.2f ? ("crouch_walk", Mathf.Clamp(speed / 1.5f, 0.5f, 1.65f)) : ("crouch_idle", 1f);
            // Thresholds have hysteresis: running starts above 5.1 but continues down to 4.6, and
            // trotting starts above 2.65 but continues down to 2.35. At speed 4.8 a running fox
            // keeps running, while a trotting fox keeps trotting.
            if (speed < 0.15f) gait = "idle";
            else if (speed > 5.1f || (gait == "run" && speed > 4.6f)) gait = "run";
            else if (speed > 2.65f || (gait == "trot" && speed > 2.35f)) gait = "trot";
            else gait = "walk";
            switch (gait)
            {
                // Clip speed scales with movement speed. For example, running at 6.3 plays at 1×,
                // and trotting at 3.8 plays at 1×.
                case "run": return (gait, Mathf.Clamp(speed / 6.3f, 0.75f, 1.65f));
                case "trot": return (gait, Mathf.Clamp(speed / 3.8f, 0.75f, 1.5f));
                case "walk": return (gait, Mathf.Clamp(speed / 1.8f, 0.5f, 1.6f));
                default: return (gait, 1f);
            }
        }

        private void HideVikingRenderers()
        {
            // Drops destroyed renderers so the set does not keep dead entries.
            hidden.RemoveWhere(renderer => !renderer);
            nativeVisual.GetComponentsInChildren(true, renderers);
            foreach (Renderer renderer in renderers)
            {
                // Only mesh and skinned mesh renderers are hidden; other renderer types under the
                // visual keep drawing.
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    // Renderers owned by the weapon grip must stay visible. If this class had
                    // hidden one, it is turned back on.
                    if (weaponGrip.Owns(renderer))
                    {
                        if (hidden.Remove(renderer)) renderer.forceRenderingOff = false;
                    }
                    else if (!renderer.forceRenderingOff)
                    {
                        renderer.forceRenderingOff = true;
                        hidden.Add(renderer);
                    }
                }
            }
            renderers.Clear();
        }
        /// <summary>
        /// Restores the hidden renderers and equipment before the rig itself is torn down.
        /// </summary>
        public void Dispose()
        {
            SetVisible(false);
            rig.Dispose();
        }
    }
}
