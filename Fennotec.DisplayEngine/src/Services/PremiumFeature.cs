/*
 * Declares four feature values, implicitly numbered zero to three in order.
 */
namespace Fennotec.DisplayEngine.Services
{
    public enum PremiumFeature
    {
        Collage,
        MultiMonitor,
        Tagging,
        Transitions,
    }
}
