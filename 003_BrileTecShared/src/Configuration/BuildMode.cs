using System.Text.Json;
using System.Text.Json.Serialization;
using BrileTec.Shared.Distribution;

namespace BrileTec.Shared.Configuration
{
    /// <summary>Optimization level selected at the client's compile-time entry point.</summary>
    public enum BuildMode
    {
        /// <summary>
        /// Debug is 0 and so is the default mode.
        /// </summary>
        Debug,
        Release
    }
}
