using System;

namespace BrileTec.Shared
{
    /// <summary>
    /// Single source of truth for the client version.
    /// </summary>
    public static class GameVersion
    {
        /// <summary>
        /// DisplayLabel repeats this value with a "v" prefix, so both must change together whenever
        /// the version moves.
        /// </summary>
        public const string Current = "1.1.271";

        public const string DisplayLabel = "v1.1.271";

        public const string BuildCode = "";

        /// <summary>The oldest client build that may connect without updating.</summary>
        public const string MinimumAcceptedClientBuild = "1.1.270";
    }
}
