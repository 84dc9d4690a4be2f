using System;

namespace PrireRex.PBX
{
    /// <summary>
    /// Arguments for an update of the remote part of a call.
    /// </summary>
    public class RemotePartUpdateArgs : EventArgs
    {
        #region Properties

        /// <summary>
        /// The call identification.
        /// </summary>
        public int CallId { get; set; }

        /// <summary>
        /// Gets or sets the remote part of the call.
        /// </summary>
        /// <value>
        /// The remote part.
        /// </value>
        public string RemotePart { get; set; }

        /// <summary>
        /// The constructor does not set this, so it stays null unless it is assigned afterwards.
        /// </summary>
        public string UUID { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="RemotePartUpdateArgs"/> class.
        /// </summary>
        /// <param name="callId">The call identification.</param>
        /// <param name="remotePart">The remote part.</param>
        public RemotePartUpdateArgs(int callId, string remotePart)
        {
            CallId = callId;
            RemotePart = remotePart;
        }

        #endregion
    }
}
