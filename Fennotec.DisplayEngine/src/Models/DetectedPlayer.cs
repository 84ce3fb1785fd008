namespace Fennotec.DisplayEngine.Models
{
    /// <summary>
    /// Describes a detected media player.
    /// </summary>
    public class DetectedPlayer
    {
        /// <summary>
        /// Set by the constructor; null is passed through unchecked.
        /// </summary>
        public string Id { get; init; }

        public string DisplayName { get; init; }

        /// <summary>Path to the player's executable. May be null.</summary>
        public string ExecutablePath { get; init; }

        /// <summary>
        /// Values are stored as given; none of the three arguments is validated.
        /// </summary>
        public DetectedPlayer(string id, string displayName, string executablePath = null)
        {
            Id = id;
            DisplayName = displayName;
            ExecutablePath = executablePath;
        }
    }
}
