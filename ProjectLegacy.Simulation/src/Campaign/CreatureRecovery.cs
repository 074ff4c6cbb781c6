/*
 * Heals living hostiles that are neither engaged nor afflicted, after they have been quiet for a
 * while, at a fixed fraction of max health per second. Affliction time is burned off before any
 * quiet time counts. Fractional healing is carried between calls in GuardianRecovery.
 */
namespace ProjectLegacy.Simulation.Campaign;

/// <summary>
/// Applies one range of hostile reset recovery when the first and final combat
/// transitions are already known. This avoids changing frame-by-frame combat.
/// </summary>
internal static class CreatureRecovery
{
    internal const double QuietSeconds = 10;
    /// <summary>
    /// At 0.0025 per second, a 200-health creature regains 1 health every 2 seconds once fully
    /// quiet.
    /// </summary>
    internal const double HealthFractionPerSecond = 0.0025;

    internal static bool HasActiveAffliction(Creature creature) =>
        creature.PoisonRemaining > 0 || creature.DiseaseRemaining > 0 ||
        creature.IgnarethBurnSeconds > 0 || creature.PetTauntRemaining > 0;

    internal static void Interrupt(Creature creature)
    {
        creature.RecoveryQuietSeconds = 0;
        creature.GuardianRecovery = 0;
    }

    internal static void AdvanceDeserted(Creature creature, double seconds, bool fightingGuard)
    {
        if (seconds <= 0 || !double.IsFinite(seconds) || !creature.Alive) return;
        // The longest remaining affliction sets how much of the span is spent afflicted. Only the
        // remainder is passed on to Advance.
        double burning = Math.Max(Math.Max(creature.PoisonRemaining, creature.DiseaseRemaining),
            Math.Max(creature.IgnarethBurnSeconds, creature.PetTauntRemaining));
        // An active affliction resets the quiet timer, so healing waits a full QuietSeconds after
        // the afflictions end.
        if (burning > 0) Interrupt(creature);
        creature.PoisonRemaining = Math.Max(0, creature.PoisonRemaining - seconds);
        creature.DiseaseRemaining = Math.Max(0, creature.DiseaseRemaining - seconds);
        creature.IgnarethBurnSeconds = Math.Max(0, creature.IgnarethBurnSeconds - seconds);
        creature.PetTauntRemaining = Math.Max(0, creature.PetTauntRemaining - seconds);
        // Runs whenever the taunt is at zero after the subtraction, including when it was already
        // zero before this call.
        if (creature.PetTauntRemaining == 0)
        {
            creature.PetTauntOwner = null;
            if (creature.PetAttackPending) creature.State = Behavior.Recovering;
            creature.PetAttackPending = false;
        }
        // Example: 30 seconds with 12 seconds of poison passes 18 seconds to Advance.
        Advance(creature, Math.Max(0, seconds - burning), fightingGuard);
    }

    internal static void Advance(Creature creature, double seconds, bool engaged)
    {
        // Death or engagement clears both the quiet progress and the carried fraction.
        if (!creature.Alive || engaged) { Interrupt(creature); return; }
        if (seconds <= 0 || !double.IsFinite(seconds)) return;
        // Example: quiet is already 4 and 8 seconds pass, so the first 6 seconds finish the quiet
        // period and only 2 seconds heal.
        double quietBeforeHealing = Math.Max(0, QuietSeconds - creature.RecoveryQuietSeconds);
        double healingSeconds = Math.Max(0, seconds - quietBeforeHealing);
        creature.RecoveryQuietSeconds = Math.Min(QuietSeconds,
            creature.RecoveryQuietSeconds + seconds);
        // At full health the carried fraction is dropped, so it cannot pile up for later.
        if (creature.Health >= creature.MaxHealth) { creature.GuardianRecovery = 0; return; }
        creature.GuardianRecovery += creature.MaxHealth * HealthFractionPerSecond * healingSeconds;
        // Only whole points are applied. The fraction stays in GuardianRecovery for the next call.
        int healing = (int)creature.GuardianRecovery;
        creature.GuardianRecovery -= healing;
        creature.Health = Math.Min(creature.MaxHealth, creature.Health + healing);
        if (creature.Health == creature.MaxHealth) creature.GuardianRecovery = 0;
    }
}
