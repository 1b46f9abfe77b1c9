/*
 * Declares a single parameterless Cleanup method that implementers must provide.
 */
namespace ObnoNix.UI
{
    public interface ICleanup
    {
        void Cleanup();
    }
}
