/*
 * Callback signature passing a photo's bytes with its type as an int.
 */
namespace Commissioning;

public delegate void PhotoTakenHandler(byte[] Photo, int PhotoType);
