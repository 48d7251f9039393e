/*
 * Contract for asynchronously getting the current position as Coordinates.
 */
namespace TeltaBex;

public interface ILocation
{
    public Task<Coordinates> MyLocation();
}
