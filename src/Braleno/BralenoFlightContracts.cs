/*
 * Shared flight contracts: combat team labels and an input source that fills a caller-owned input
 * state by reference.
 */
namespace Braleno
{
    public enum CombatTeam
    {
        Player,
        Pirates,
        Environment
    }
    public interface IFlightInputSource
    {
        bool Active { get; }
        void Read(ref FlightInputState s, float dt);
    }
}
