/*
 * The units a Length can hold; a micrometer counts 1e-6 meters.
 */
namespace Rendario.Types
{
    public enum LinearUnit
    {
        Meters,
        Micrometers
    }
}
