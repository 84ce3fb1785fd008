using Fennotec.DisplayEngine.Bundles;

namespace Obdania.Player.Services
{
    /// <summary>
    /// What the Player does with whatever <see cref="BundleReader"/> handed it: play,
    /// or hold.
    /// </summary>
    public static class PlayerStartupDecision
    {
        /// <summary>
        /// For when the locator handed back nothing at all - a first run before anything has
        /// been copied in, or a lookup that found nothing.
        /// </summary>
        public static PlayerStartupAction WhenNoBundleFound() => PlayerStartupAction.ShowHolding;

        /// <param name="result">
        /// What the bundle open produced, or <c>null</c> when the lookup found
        /// nothing to read at all.
        /// </param>
        public static PlayerStartupAction Decide(BundleOpenResult? result)
        {
            if (result == null)
            {
                return PlayerStartupAction.ShowHolding;
            }

            // A bundle that opened but has nothing playable gets its own holding state, distinct
            // from finding no bundle.
            return result.HasPlayableMedia
                ? PlayerStartupAction.Play
                : PlayerStartupAction.ShowHoldingNoPlayableMedia;
        }
    }
}
