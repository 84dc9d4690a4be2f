using System;

namespace PrireRex.Phone
{
    /// <summary>
    /// Enum Register_Status
    /// </summary>
    public enum Register_Status
    {
        /// <summary>
        /// Values run from reset through the three init phases to register, then to a success or
        /// failure outcome.
        /// </summary>
        RESET,
        INITIALIZE_PHASE_I,
        INITIALIZE_PHASE_II,
        INITIALIZE_PHASE_III,
        REGISTER,
        SUCCESS,
        SUCCESS_FULL_VERSION,
        FAILURE,
        UNAUTHORIZED,
        FAILURE_LOGIN,
        FAILURE_CONNECTION,
        UNDEFINED,
        SUBSCRIPTION,
        UNREGISTER,
        UNREGISTERED,
        DEACTIVATED,
        TIMED_OUT,
        NOT_FOUND,
        UNREGISTER_REQUESTED
    }

    /// <summary>
    /// Enum Call_Direction
    /// </summary>
    public enum Call_Direction
    {
        UNKNOWN,
        INCOMING,
        OUTGOING
    }

    /// <summary>
    /// Enum Call_State
    /// </summary>
    public enum Call_State
    {
        UNKNOWN,
        PROCEEDING,
        RINGING,
        ALERTING,
        CONNECTED,
        ACTIVE,
        DISCONNECTED,
        ANSWERED_ELSEWHERE,
        FORWARD,
        HOLD,
        CONFERENCE,
        ERROR,
        MISSED,
        STARTING
    }

    /// <summary>
    /// Enum Call_DTMF_Type
    /// </summary>
    public enum Call_DTMF_Type
    {
        INFO,
        INBAND_RFC2833,
        SIPINFO_RFC2976
    }

    /// <summary>
    /// Enum Call_FailureReason
    /// </summary>
    public enum Call_FailureReason
    {
        NONE,
        WRONG_NUMBER,
        RELEASED,
        REJECTED,
        NO_ANSWER,
        USER_UNAVAILABLE,
        SERVICE_UNAVAILABLE,
        ANSWERED_ELSEWERE,
        UNSUPPORTED_MEDIA_TYPE,
        SERVER_ERROR,
        MISSED
    }

    /// <summary>
    /// Enum Presence_Status
    /// </summary>
    public enum Presence_Status
    {
        UNKNOWN,
        OFFLINE,
        ONLINE,
        PHONE,
        DND,
        AWAY,
        INVISIBLE,
        RINGING
    }

    public enum Own_Presence_Status
    {
        OFFLINE,
        ONLINE,
        DND
    }
    
    /// <summary>
    /// Mirrors the start of Register_Status, but with a general failure value added and UNKNOWN
    /// placed first, so the numeric values of the two enums do not line up.
    /// </summary>
    public enum Live_State
    {
        UNKNOWN,
        RESET,
        INITIALIZE_PHASE_I,
        INITIALIZE_PHASE_II,
        INITIALIZE_PHASE_III,
        REGISTER,
        GENERAL_FAILURE,
        REGISTERED,
        UNREGISTERING
    }


    /// <summary>
    /// Same members as Own_Presence_Status; converting between them by numeric value only works
    /// while their order stays the same.
    /// </summary>
    public enum StateCode
    {
        OFFLINE,
        ONLINE,
        DND
    }

    public enum DefaultCallType
    {
        AUDIO,
        VIDEO,
        CTI,
        OTHERS
    }

    public enum HID_EventCode
    {
        /// <summary>
        /// The error codes are negative and the real events start at 1, so 0 is not a defined event
        /// code.
        /// </summary>
        HID_EVENTS_ERROR = -1,
        HID_EVENTS_ERROR_2 = -2,
        HID_EVENTS_DETACH = 1,
        HID_EVENTS_ATTACH,
        HID_EVENTS_HOOK,
        HID_EVENTS_HANGUP,
        HID_EVENTS_MUTE,
        HID_EVENTS_UNMUTE,
        HID_EVENTS_VOLUP,
        HID_EVENTS_VOLDOWN,
        HID_EVENTS_SMART,
        HID_EVENTS_FLASHUP,
        HID_EVENTS_FLASHDOWN,
        HID_EVENTS_TALK,
    }

    
    /// <summary>
    /// Deletegate for Register
    /// </summary>
    /// <param name="rid">account id</param>
    public delegate void RegisterHandler(int rid, Register_Status type, string reason);

    /// <summary>
    /// Delegate for own Presence Status
    /// </summary>
    public delegate void PresenceOwnStatusHandler(Own_Presence_Status state);

    /// <summary>
    /// Delegate for Presence Status
    /// </summary>
    /// <param name="addressParser">parsed address</param>
    /// <param name="status">presence status</param>
    public delegate void PresenceStatusHandler(PrireRex.Number.Spliter.ParsedAddress addressParser, Presence_Status status);

    /// <summary>
    /// Delegate for Presence Voicemail
    /// </summary>
    /// <param name="available">if is available</param>
    /// <param name="newCount">new voice mesaage count</param>
    /// <param name="totalCount">total voice messages count</param>
    public delegate void PresenceVoiceMsgHandler(bool available, int newCount, int totalCount);

    /// <summary>
    /// Delegate for Chat Close
    /// </summary>
    /// <param name="chatCore">chat core</param>
    /// <param name="direction">call direction</param>
    /// <param name="failureReason">failure reason</param>
    public delegate void ChatCloseHandler(ChatCore chatCore, Call_Direction direction, Call_FailureReason failureReason, string imType);

    /// <summary>
    /// Delegate for Chat Info
    /// </summary>
    /// <param name="UUID">chat identifier</param>
    /// <param name="direction">call direction</param>
    /// <param name="state">chat state</param>
    /// <param name="remoteId">remote identifier</param>
    /// <param name="remoteName">remote name</param>
    public delegate void ChatInfoHandler(Guid UUID, Call_Direction direction, Call_State state, string remoteId, string remoteName, string imType);

    /// <summary>
    /// Delegate for Chat Message
    /// </summary>
    /// <param name="id">account identifier</param>
    /// <param name="message">message</param>
    public delegate void ChatMessageHandler(string id, string messageId, string message, bool echo, string imType);

    /// <summary>
    /// Delegate for Chat Response
    /// </summary>
    /// <param name="inviteUri">invite uri</param>
    public delegate void ChatResponseHandler(string inviteUri, string messageId, string imType);

    /// <summary>
    /// Delegate for Feature
    /// </summary>
    /// <param name="item">feaature item</param>
    public delegate void FeatureHandler(System.Collections.Generic.List<Feature_Item> item);

    /// <summary>
    /// Delegate for Initialize
    /// </summary>
    public delegate void InitializeHandler();

    /// <summary>
    /// Delegate for headset device events
    /// </summary>
    public delegate void HidEventHandler(HID_EventCode eventCode);

    /// <summary>
    /// A null isHold means the hold state is not known for this event.
    /// </summary>
    public delegate void AWCallAckHandler(int id, Call_State state, bool? isHold);
    public delegate void AWCallActiveHandler(int id);
    public delegate void AWCallAnsweredHandler(int id, int did, Call_State state, bool? isHold);
    public delegate void AWCallCloseHandler(int id, Call_FailureReason failureReason);
    public delegate void AWCallGeneralHandler(int id);
    public delegate void AWCallHoldHandler(int id, int did, bool value);
    public delegate void AWCallInviteHandler(int id, int did, int tid, string remotePart, string localPart, Call_State state, bool video);
    public delegate void AWCallProceedingHandler(int id, Call_State state, string localPart);
    public delegate void AWCallReInviteHandler(int id, int did, int tid, string remotePart, string localPart, Call_State state, bool video, bool? isHold);
    public delegate void AWCallRingingHandler(int id, Call_State state, bool hasMedia, string localPart);
    /// <summary>
    /// Reports that a call's id changed from oldCid to newCid; handlers must re-key any state they
    /// keep by call id.
    /// </summary>
    public delegate void AWCallUpdateHandler(int oldCid, int newCid, int did, int tid, Call_Direction direction, string remotePart, string localPart);

    public delegate void AWChatCloseHandler(string id, int cid, bool isNotAvailable, Call_Direction direction, Call_FailureReason failureReason);
    public delegate void AWChatEstablishedHandler(string id, int cid, int did);
    public delegate void AWChatMsgHandler(string id, string msg);
    public delegate void AWChatNewHandler(string id, int cid, int did, Call_Direction direction);

    public delegate void AWErrorHandler(Exception ex);
    public delegate void AWExceptionHandler(string stackTrace, Exception ex);

    public delegate void AWFeatureCodeChangeHandler(string accountId, FeatureCode feature);
    public delegate void AWFeaturesHandler(System.Collections.Generic.List<Feature_Item> items);

    public delegate void AWFileTransferHandler(int id, string from, int did, int tid);
    public delegate void AWFileTransferSendHandler(int id, int did);
    public delegate void AWFileTransferStatusHandler(int id);

    public delegate void AWPresenceHandler(Presence_Status status, PrireRex.Number.Spliter.ParsedAddress addressParser);
    public delegate void AWRegisterHandler(int rid, Register_Status regType, string reasonCode);
    public delegate void AWVoicemailHandler(bool available, int newCount, int totalCount);

}
