using System;

namespace PrireRex.PBX
{
    /// <summary>
    /// Arguments for a received SIP notification.
    /// </summary>
    public class SipNotifyArgs : EventArgs
    {
        #region Properties
        /// <summary>
        /// Gets or sets the event.
        /// </summary>
        /// <value>
        /// The event.
        /// </value>
        public string Event { get; set; }

        /// <summary>
        /// Gets or sets the type of the content.
        /// </summary>
        /// <value>
        /// The type of the content.
        /// </value>
        public string ContentType { get; set; }

        /// <summary>
        /// Gets or sets the notification body.
        /// </summary>
        /// <value>
        /// The notification body.
        /// </value>
        public string NotificationBody { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SipNotifyArgs"/> class.
        /// </summary>
        /// <param name="sipEvent">The event.</param>
        /// <param name="contentType">The type of the content.</param>
        /// <param name="notificationBody">The notification body.</param>
        public SipNotifyArgs(string sipEvent, string contentType, string notificationBody)
        {
            // The values are stored as given, with no parsing or null checks.
            Event = sipEvent;
            ContentType = contentType;
            NotificationBody = notificationBody;
        }

        #endregion
    }
}
