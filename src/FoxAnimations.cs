namespace ValheimFox;

/// <summary>
/// The names of the fox clips FoxAvatar plays while the paws step, which FoxFootsteps times its
/// steps by.
/// </summary>
internal static class FoxAnimations
{
    internal const string Walk = "walk";
    internal const string Trot = "trot";
    internal const string Run = "run";
    internal const string CrouchWalk = "crouch_walk";
    internal const string GuardWalk = "guard_walk";
    internal const string BowAimWalk = "bow_aim_walk";
    internal const string Scurry = "scurry";
}
