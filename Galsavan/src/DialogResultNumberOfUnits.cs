/*
 * A mutable value type that pairs an Event string with an integer Value.
 */
namespace Galsavan
{
    public struct DialogResultNumberOfUnits
    {
        public string Event;
        public int Value;
    }
}
