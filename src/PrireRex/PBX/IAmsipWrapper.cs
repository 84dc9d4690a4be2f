/*
 * Declares the surface of a SIP phone stack wrapper: lifecycle calls (Init, Start, Reset,
 * Dispose), account registration, call control addressed by integer ids, feature codes and event
 * subscriptions. Results flow back mainly through events covering calls, chats, file transfers,
 * presence, registration status, voicemail and failures. The delegate types for these events take
 * plain ints, enums and strings rather than call objects, so listeners must match the ids
 * themselves.
 */
using PrireRex.Phone;
using System;
using System.Collections.Generic;
using static PrireRex.Number.Spliter;

namespace PrireRex.PBX
{
    public interface IAmsipWrapper
    {
        void Dispose();
        void Reset();

        bool IsInitialized { get; }
        bool IsStarted { get; }
        bool IsRegistered { get; }
        bool IsSharedCallApereance { get; }
        bool IsVideoOn { get; set; }
        bool AllowForwardToVoice { get; }
        
        string Description { get; }
    
        event AWCallInviteHandler OnCallInvite;
        event AWCallProceedingHandler OnCallProceeding;
        event AWCallRingingHandler OnCallRinging;
        event AWCallUpdateHandler OnCallUpdate;
        event AWCallAckHandler OnCallAck;
        event AWCallAnsweredHandler OnCallAnswered;
        event AWCallReInviteHandler OnCallReInviteSDP;
        event AWCallHoldHandler OnCallHold;
        event AWCallCloseHandler OnCallClose;
        event AWCallActiveHandler OnCallActive;
        /// <summary>
        /// RemotePartUpdateArgs carries the call id, the new remote part string and a UUID that its
        /// constructor leaves unset.
        /// </summary>
        event EventHandler<RemotePartUpdateArgs> OnRemotePartUpdate;
        event EventHandler<SipNotifyArgs> OnSipNotify;

        /// <summary>
        /// FailureArgs tells a general failure apart from one about a feature toggle through its
        /// IsFeatureToggle flag.
        /// </summary>
        event EventHandler<FailureArgs> OnFailure;

        event AWChatCloseHandler OnChatClose;
        event AWChatNewHandler OnChatNew;
        event AWChatEstablishedHandler OnChatEstablished;

        event AWFeaturesHandler OnFeaturesReceive;
        event AWFeatureCodeChangeHandler OnFeatureCodeChanged;

        event AWFileTransferHandler OnFileTransferNew;
        event AWFileTransferStatusHandler OnFileTransferReceiveStart;
        event AWFileTransferSendHandler OnFileTransferSendStart;
        event AWFileTransferStatusHandler OnFileTransferCancel;

        event AWPresenceHandler OnPresenceChange;
        event AWRegisterHandler OnRegisterStatus;
        event AWVoicemailHandler OnVoiceMail;

        /// <summary>
        /// The result is an untyped object looked up by name, so callers must cast it to the type
        /// they expect.
        /// </summary>
        object PBXCode(string name);
        /// <summary>
        /// Each Property carries a name, a value, a read-only flag and combo entries; see the
        /// Property class for how IsCombo is derived.
        /// </summary>
        List<Property> SettingsReplacement { get; }
        
        void Init(int debugLevel, string userAgent);
        /// <summary>
        /// Every parameter after dnsMode is optional: subscriptions default to enabled and every
        /// acme string defaults to empty, so callers that omit them get exactly those values.
        /// </summary>
        void Start(
            bool keepAlive,
            string protocol,
            int listeningPort,
            int portFrom,
            int dscp,
            string stunServer,
            bool enablePrack,
            bool srtp,
            int dnsMode,
            bool isSubscriptionEnabled = true,
            string acmeIP = "",
            string acmePort = "",
            string acmeProtocol = "",
            string acmeProxyIP = "",
            string acmeProxyPort = "",
            string acmeProxyUser = "",
            string acmeProxyPwd = ""
        );

        /// <summary>
        /// Compared with Register, this overload also takes a domain and a gateway; both return an
        /// int, and UnRegister and the OnRegisterStatus event also identify accounts by an int rid.
        /// </summary>
        int RegisterMain(
            string accountId,
            ParsedAddress identification,
            string userName,
            string password,
            string realm,
            string domain,
            string gateway, string proxy, string outboundProxy, int reregister, List<FeatureCode> featureList);

        int Register(
            string accountId,
            ParsedAddress identification,
            string userName,
            string password,
            string realm,
            string proxy,
            string outboundProxy,
            int reregister,
            List<FeatureCode> featureList);

        void UnRegister(int rid);

        /// <summary>
        /// StateCode offers only OFFLINE, ONLINE and DND.
        /// </summary>
        bool SetLineStatus(StateCode statusCode);

        /// <summary>
        /// The value argument chooses whether to hold or release; musicFilePath defaults to an
        /// empty string when omitted.
        /// </summary>
        bool Hold(int cid, bool value, string musicFilePath = "");
        bool Redirect(int tid, int did, string url);
        bool Refer(int sourceDid, int destDid);
        bool Forward(int did, string url);

        void FeatureCodeChange(string accountId, FeatureCode featureCode);
        List<FeatureCode> FeatureCodeGet(string accountId);
        void FeatureCodeSendInit();

        void RemoveSubscriptions();
        void SubscribeToEvents();
    }
}
