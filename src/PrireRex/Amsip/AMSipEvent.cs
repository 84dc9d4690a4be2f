using System.Runtime.InteropServices;

namespace PrireRex.Amsip
{
    /// <summary>
    /// Values are implicit and sequential from 0, so inserting, removing or reordering a member
    /// shifts every later code the engine reports.
    /// </summary>
    public enum eXosip_event_type
    {
        EXOSIP_REGISTRATION_SUCCESS,
        EXOSIP_REGISTRATION_FAILURE,
        EXOSIP_CALL_INVITE,
        EXOSIP_CALL_REINVITE,
        EXOSIP_CALL_NOANSWER,
        EXOSIP_CALL_PROCEEDING,
        EXOSIP_CALL_RINGING,
        EXOSIP_CALL_ANSWERED,
        EXOSIP_CALL_REDIRECTED,
        EXOSIP_CALL_REQUESTFAILURE,
        EXOSIP_CALL_SERVERFAILURE,
        EXOSIP_CALL_GLOBALFAILURE,
        EXOSIP_CALL_ACK,
        EXOSIP_CALL_CANCELLED,
        EXOSIP_CALL_MESSAGE_NEW, /**< announce new INFO request/answer   */
        EXOSIP_CALL_MESSAGE_PROCEEDING, /**< announce 1xx for INFO request	  */
        EXOSIP_CALL_MESSAGE_ANSWERED, /**< announce 200ok  INFO request/answer */
        EXOSIP_CALL_MESSAGE_REDIRECTED, /**< announce 3xx for INFO request	  */
        EXOSIP_CALL_MESSAGE_REQUESTFAILURE, /**< announce 4xx for INFO request	  */
        EXOSIP_CALL_MESSAGE_SERVERFAILURE, /**< announce 5xx for INFO request	  */
        EXOSIP_CALL_MESSAGE_GLOBALFAILURE, /**< announce 6xx for INFO request	  */
        EXOSIP_CALL_CLOSED,
        EXOSIP_CALL_RELEASED,
        EXOSIP_MESSAGE_NEW, /**< announce new  MESSAGE request/answer   */
        EXOSIP_MESSAGE_PROCEEDING, /**< announce 1xx for MESSAGE request	  */
        EXOSIP_MESSAGE_ANSWERED, /**< announce 200ok  MESSAGE request/answer */
        EXOSIP_MESSAGE_REDIRECTED, /**< announce 3xx for MESSAGE request	  */
        EXOSIP_MESSAGE_REQUESTFAILURE, /**< announce 4xx for MESSAGE request	  */
        EXOSIP_MESSAGE_SERVERFAILURE, /**< announce 5xx for MESSAGE request	  */
        EXOSIP_MESSAGE_GLOBALFAILURE, /**< announce 6xx for MESSAGE request	  */
        EXOSIP_SUBSCRIPTION_NOANSWER,
        EXOSIP_SUBSCRIPTION_PROCEEDING,
        EXOSIP_SUBSCRIPTION_ANSWERED,
        EXOSIP_SUBSCRIPTION_REDIRECTED,
        EXOSIP_SUBSCRIPTION_REQUESTFAILURE,
        EXOSIP_SUBSCRIPTION_SERVERFAILURE,
        EXOSIP_SUBSCRIPTION_GLOBALFAILURE,
        EXOSIP_SUBSCRIPTION_NOTIFY,
        EXOSIP_IN_SUBSCRIPTION_NEW,
        EXOSIP_NOTIFICATION_NOANSWER,
        EXOSIP_NOTIFICATION_PROCEEDING,
        EXOSIP_NOTIFICATION_ANSWERED,
        EXOSIP_NOTIFICATION_REDIRECTED,
        EXOSIP_NOTIFICATION_REQUESTFAILURE,
        EXOSIP_NOTIFICATION_SERVERFAILURE,
        EXOSIP_NOTIFICATION_GLOBALFAILURE,
        /// <summary>
        /// Count sentinel, not a real event; it equals the number of event types above it.
        /// </summary>
        EXOSIP_EVENT_COUNT
    }

    /// <summary>
    /// Explicit values starting at 1, so 0 is not a valid state.
    /// </summary>
    public enum Exosip_SubscrState
    {
        PENDING = 1,
        ACTIVE = 2,
        TERMINATED = 3
    }

    public enum Exosip_SubscrReason
    {
        DEACTIVATED,
        PROBATION,
        REJECTED, /**< proposed expiration is too short	*/
        TIMEOUT, /**< no notify have been received	*/
        GIVEUP, /**< error, resource may have changed	*/
        NORESOURCE
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct eXosip_event
    {
        /// <summary>
        /// Marshalled as a 32-bit int, so the event type enum must keep its default int backing.
        /// </summary>
        public eXosip_event_type type; /**< unique id  */

        /// <summary>
        /// Text arrives as raw bytes; the text ends at the first zero byte inside the 256.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] textinfo; /**< human readable information  */

        /// <summary>
        /// These pointers belong to the native side; they are only valid while the engine keeps the
        /// event.
        /// </summary>
        public System.IntPtr external_reference; /*only when using exosip_find_by_reference*/
        public System.IntPtr request; /**< null if unknown */
        public System.IntPtr response; /**< null if unknown */
        public System.IntPtr ack; /**< null if unknown */

        public int tid; /**< transaction id	      */
        public int did; /**< dialog id	      */
        public int rid;
        public int cid; /**< other call id	      */
        public int sid; /**< subscribe dialog id  */
        public int nid; /**< other server subscribe dialog id  */

        /// <summary>
        /// Compare this field against Exosip_SubscrState.
        /// </summary>
        public int ss_status;
        /// <summary>
        /// Compare this field against Exosip_SubscrReason.
        /// </summary>
        public int ss_reason;
    }
}
