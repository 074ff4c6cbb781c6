/*
 * Twenty-six effect kinds, each valued by its position, from Strike at 0 to Resurrect at 25.
 */
namespace ProjectLegacy.Simulation.Campaign;

public enum Effect {
    Strike, Heal, Ward,Stun,Poison, Drain, Burst, Escape,Focus,FireField,IceStorm, LightningStorm, Comet, Summon,FireWard,Vitality,
    TurnUndead, 
    Envenom, Disease, Curse,Stance, PoisonCloud,Whirlwind,WitheringField,
    /// <summary>
    /// Adding new members after Resurrect leaves the values of earlier members unchanged.
    /// </summary>
    Protection, Resurrect
}
