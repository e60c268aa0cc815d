using System;

namespace PelroDex.Rating
{
    /// <summary>
    /// The dependency-injection boundary between the rating logic and the host application's window
    /// and UI services.
    /// </summary>
    public sealed class RatingHost
    {
        /// <summary>
        /// The restore-glance target. Returns the main window handle, or <c>0</c> when there is none.
        /// </summary>
        public Func<nint> MainWindow { get; init; }

        /// <summary>
        /// Opens a URL in the default browser.
        /// </summary>
        public Action<string> OpenUrl { get; init; }

        /// <summary>Optional one-line diagnostic sink.</summary>
        public Action<string> Log { get; init; }
    }
}
