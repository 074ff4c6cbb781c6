/*
 * Exposes the online protocol version as one compile-time constant, equal to 3.
 */
namespace ProjectLegacy.Simulation.Online;

public static class OnlineProtocol {
    public const int Version = 3;
}
