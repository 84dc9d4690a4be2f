using System;

namespace PrireRex.PBX
{
    /// <summary>
    /// Arguments for a reported failure.
    /// </summary>
    public class FailureArgs : EventArgs
    {
        #region Properties

        /// <summary>
        /// Gets the reason of the failure.
        /// </summary>
        /// <value>
        /// The reason.
        /// </value>
        public string Reason { get; private set; }

        /// <summary>
        /// Gets whether the failure concerns a feature toggle.
        /// </summary>
        public bool IsFeatureToggle { get; private set; }
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="FailureArgs"/> class.
        /// </summary>
        /// <param name="reason">The reason of the failure.</param>
        /// <param name="isFeatureToggle">if set to <c>true</c> the failure concerns a feature toggle.</param>
        public FailureArgs(string reason, bool isFeatureToggle)
        {
            // Both values are read-only after construction, so handlers cannot change them.
            Reason = reason;
            IsFeatureToggle = isFeatureToggle;
        }

        #endregion
    }
}
