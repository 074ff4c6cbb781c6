namespace ProjectLegacy.Simulation.Campaign;

/// <summary>An ability-orb bonus: its element, damage, healing, endurance, icon and optional poison.</summary>
public sealed record AdditionalOrbEffect(
    string Element,
    int Damage,
    int Healing,
    int Endurance,
    string Icon,
    int PoisonDamage = 0,
    double PoisonSeconds = 0);
