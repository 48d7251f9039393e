/*
 * Contract to start and stop advertising and to report whether advertising is active.
 */
namespace TeltaBex.Interfaces;
public interface IBleBeaconService
{
    bool IsAdvertising { get; }
    void StartAdvertising();
    void StopAdvertising();
}
