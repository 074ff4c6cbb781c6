/*
 * Eleven service kinds, valued from Merchant at 0 to OriginSite at 10.
 */
namespace ProjectLegacy.Simulation.Campaign;

public enum Service
{
    Merchant,
    Banker,
    Trainer,
    Healer,
    Sage,
    Citizen,
    Vault,
    Tanner,
    Mining,
    Transport,
    OriginSite
}
