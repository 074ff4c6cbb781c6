namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class CampaignWorld
{
    private sealed partial record RecoveryPart;
}
