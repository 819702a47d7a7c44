/*
 * Makes a fox player's footsteps sound at its paws in time with the fox gait. Create finds the
 * four paw bones and the player's FootStep, and returns null if any of them is missing. A Harmony
 * prefix on FootStep.OnFoot silences remote foxes and asks Plugin.ActiveFootsteps whether each
 * other step may play. Update receives the normalized animation time covered since the last call
 * and plays every scheduled paw landing inside it through the game's OnFoot. Those paw steps pass
 * the prefix because their foot is one of the paws.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimFox;

// Plays the game's footstep at each paw's landing time in the current gait,
// and lets only those paw steps sound while the fox is on the ground.
internal sealed class FoxFootsteps
{
    // Offsets are fractions of one animation cycle at which each paw lands.
    private enum Paw
    {
        FrontLeft,
        FrontRight,
        RearLeft,
        RearRight,
    }

    private static readonly (float Offset, Paw Paw)[] Walk =
    {
        (0.47f, Paw.RearRight),
        (0.55f, Paw.FrontRight),
        (0.93f, Paw.RearLeft),
        (0.98f, Paw.FrontLeft),
    };

    private static readonly (float Offset, Paw Paw)[] Trot =
    {
        (0f, Paw.RearLeft),
        (0.04f, Paw.FrontRight),
        (0.50f, Paw.RearRight),
        (0.54f, Paw.FrontLeft),
    };

    private static readonly (float Offset, Paw Paw)[] Run =
    {
        (0.17f, Paw.FrontRight),
        (0.56f, Paw.RearLeft),
        (0.81f, Paw.RearRight),
        (0.94f, Paw.FrontLeft),
    };

    private static readonly (float Offset, Paw Paw)[] CrouchWalk =
    {
        (0.53f, Paw.RearRight),
        (0.65f, Paw.FrontRight),
        (0.85f, Paw.RearLeft),
        (0.98f, Paw.FrontLeft),
    };

    private static readonly (float Offset, Paw Paw)[] GuardWalk =
    {
        (0.54f, Paw.RearRight),
        (0.65f, Paw.FrontRight),
        (0.98f, Paw.RearLeft),
        (0.99f, Paw.FrontLeft),
    };

    private static readonly (float Offset, Paw Paw)[] Scurry =
    {
        (0.15f, Paw.FrontLeft),
        (0.32f, Paw.FrontRight),
        (0.51f, Paw.RearRight),
        (0.67f, Paw.RearLeft),
    };

    /// <summary>
    /// Resolved once and used both as the patch target and as the delegate that plays paw steps.
    /// </summary>
    private static readonly System.Reflection.MethodInfo OnFoot = AccessTools.Method(
        typeof(FootStep), "OnFoot", new[] { typeof(Transform) });
    private static readonly Action<FootStep, Transform> PlayStep =
        AccessTools.MethodDelegate<Action<FootStep, Transform>>(OnFoot);
    private static readonly AccessTools.FieldRef<FootStep, Character> StepCharacter =
        AccessTools.FieldRefAccess<FootStep, Character>("m_character");

    private readonly Player player;
    private readonly FootStep gameFootstep;
    private readonly Transform[] paws;

    private FoxFootsteps(Player player, FootStep gameFootstep, Transform[] paws)
    {
        this.player = player;
        this.gameFootstep = gameFootstep;
        this.paws = paws;
    }

    internal static FoxFootsteps Create(Player player, Transform rig)
    {
        var gameFootstep = player.GetComponent<FootStep>();
        if (!gameFootstep)
        {
            return null;
        }

        // The order must match the Paw enum, because Update indexes this array with (int)paw.
        var paws = new[]
        {
            Utils.FindChild(rig, "FF.L", Utils.IterativeSearchType.DepthFirst),
            Utils.FindChild(rig, "FF.R", Utils.IterativeSearchType.DepthFirst),
            Utils.FindChild(rig, "FFB.L", Utils.IterativeSearchType.DepthFirst),
            Utils.FindChild(rig, "FFB.R", Utils.IterativeSearchType.DepthFirst),
        };
        foreach (var paw in paws)
        {
            if (!paw)
            {
                return null;
            }
        }
        return new FoxFootsteps(player, gameFootstep, paws);
    }

    internal static void Initialize(Harmony patches)
    {
        patches.Patch(OnFoot, prefix: new HarmonyMethod(typeof(FoxFootsteps), nameof(BeforeOnFoot)));
    }

    private static bool BeforeOnFoot(FootStep __instance, Transform __0)
    {
        // Remote players shown as foxes make no viking footsteps.
        if (StepCharacter.Invoke(__instance) is Player player &&
            FoxNetwork.IsRemoteFox(player))
        {
            return false;
        }
        // Returning false skips the game's OnFoot. With no active fox footsteps, every step plays.
        return Plugin.ActiveFootsteps?.AllowStep(__instance, __0) ?? true;
    }

    private bool AllowStep(FootStep source, Transform foot)
    {
        // On the ground only the paw steps played below sound; swimming and
        // wall-running keep the game's own steps.
        return source != gameFootstep || player.IsSwimming() || player.IsWallRunning() || System.Array.IndexOf(paws, foot) >= 0;
    }

    internal void Update(string animation, float from, float to)
    {
        // A zero or backward interval, as after a clip restart, plays nothing.
        if (from >= to || !player.IsOnGround() || player.IsSwimming() ||
            player.IsWallRunning() || player.IsDebugFlying() || player.IsTeleporting())
        {
            return;
        }

        // BowAimWalk reuses the GuardWalk timings. Any clip without a schedule, such as idle,
        // stays silent.
        var schedule = animation switch
        {
            FoxAnimations.Walk => Walk,
            FoxAnimations.Trot => Trot,
            FoxAnimations.Run => Run,
            FoxAnimations.CrouchWalk => CrouchWalk,
            FoxAnimations.GuardWalk or FoxAnimations.BowAimWalk => GuardWalk,
            FoxAnimations.Scurry => Scurry,
            _ => null,
        };
        if (schedule is null)
        {
            return;
        }

        // Starting at no earlier than one cycle before "to" means a long frame plays at most one
        // cycle of steps. Example: Trot with from 2.9 and to 3.1 gives cycle 2.9 and checks cycles
        // 2 and 3. Only phases 3.0 (RearLeft) and 3.04 (FrontRight) lie in (2.9, 3.1]. With from 0
        // and to 5, only landings in (4, 5] play.
        var cycle = Mathf.Max(from, to - 1f);
        var firstCycle = Mathf.FloorToInt(cycle);
        var lastCycle = Mathf.FloorToInt(to);
        for (var index = firstCycle; index <= lastCycle; index++)
        {
            foreach (var (offset, paw) in schedule)
            {
                var phase = index + offset;
                if (phase > cycle && phase <= to)
                {
                    PlayStep(gameFootstep, paws[(int)paw]);
                }
            }
        }
    }
}
