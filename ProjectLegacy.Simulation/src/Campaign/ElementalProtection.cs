/*
 * Plain mutable holder for one protection's bonus, remaining amount, cleric flag, element and
 * ability.
 */
namespace ProjectLegacy.Simulation.Campaign;
public sealed class ElementalProtection
{
    public int Bonus;
    public double Remaining;
    public bool Cleric;
    public string Element = "";
    public string Ability = "";
}
