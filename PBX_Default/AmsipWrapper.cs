/*
 * Adapts the SIP engine reached through SipUA to the IAmsipWrapper interface. Start launches a
 * background thread that pulls engine events one at a time and sends each, by its type, to a
 * handler. The handlers keep a table of sessions keyed by call id and a list of accounts, and
 * raise the matching call, chat, file transfer, feature, presence, voicemail or registration
 * event. A session's kind comes from the SDP body of its INVITE, and outgoing sessions started
 * elsewhere are taken up on their first event that carries a request. One lock guards the
 * accounts, sessions and subscription ids, and events are raised after it is released. The
 * expected order is Init, Start, Register (the first account in the list is the main one), then
 * the subscriptions; Dispose or Reset stops the thread and the engine and empties the tables.
 */
using Interfaces;
using PrireRex.Amsip;
using PrireRex.Number;
using PrireRex.Phone;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using static PrireRex.Number.Spliter;

namespace PrireRex.PBX
{
    /// <summary>
    /// The default PBX: drives the amsip engine through SipUA and turns its events into the
    /// wrapper's events. Sessions are told apart by the media of their INVITE: text is a chat,
    /// udpftp a file transfer, none a feature code call, anything else a call.
    /// </summary>
    public class AmsipWrapper : IAmsipWrapper
    {
        /// <summary>
        /// Chosen by kindOf from the INVITE body; it decides which wrapper events a session's
        /// engine events turn into.
        /// </summary>
        private enum SessionKind
        {
            Call,
            Chat,
            File,
            Feature
        }

        /// <summary>
        /// One entry per engine call id in _sessions. Did is the dialog id and stays -1 until an
        /// answer supplies one for a restarted call. IsAnswered separates the first answer from
        /// later answers to re-INVITEs. AccountId and Feature are set only for Feature sessions.
        /// </summary>
        private class Session
        {
            public int Cid;
            public int Did;
            public SessionKind Kind;
            public Call_Direction Direction;
            public string Remote;
            public string CallId;
            public bool IsAnswered;
            public bool? IsHold;
            public string AccountId;
            public FeatureCode Feature;
        }

        /// <summary>
        /// Rid is the id returned by RegisterStart and is how registration events find their
        /// account. IsUnregistering turns the next registration success into UNREGISTERED.
        /// </summary>
        private class Account
        {
            public string Id;
            public int Rid;
            public ParsedAddress Identity;
            public string Proxy;
            public string OutboundProxy;
            public List<FeatureCode> Features;
            public bool IsRegistered;
            public bool IsUnregistering;
        }

        /// <summary>
        /// Guards _accounts, _sessions and _subscriptions, which the event thread and callers of
        /// the public methods both touch.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Order matters: the first entry is the main account, used for redirected and transferred
        /// calls, presence publishing and subscriptions.
        /// </summary>
        private readonly List<Account> _accounts = new List<Account>();
        private readonly Dictionary<int, Session> _sessions = new Dictionary<int, Session>();
        /// <summary>
        /// Dialog ids of answered subscriptions, added on SUBSCRIPTION_ANSWERED and dropped by
        /// RemoveSubscriptions.
        /// </summary>
        private readonly List<int> _subscriptions = new List<int>();
        private Thread _eventThread;
        /// <summary>
        /// Volatile so that the loop on the event thread sees the false written by Dispose on
        /// another thread.
        /// </summary>
        private volatile bool _isRunning;
        /// <summary>
        /// Set by Start; when false, SubscribeToEvents does nothing, but FeatureCodeSendInit still
        /// subscribes.
        /// </summary>
        private bool _isSubscriptionEnabled = true;

        #region IAmsipWrapper properties
        public bool IsInitialized { get; private set; }
        public bool IsStarted { get; private set; }
        public bool IsRegistered
        {
            // True as soon as any account's latest registration result was SUCCESS.
            get { lock (_lock) return _accounts.Any(a => a.IsRegistered); }
        }
        public bool IsSharedCallApereance { get { return false; } }
        public bool IsVideoOn { get; set; }
        public bool AllowForwardToVoice { get { return true; } }
        public string Description { get { return "Default PBX"; } }
        /// <summary>
        /// A new empty list on every read.
        /// </summary>
        public List<Property> SettingsReplacement { get { return new List<Property>(); } }
        #endregion

        #region IAmsipWrapper events
        public event AWCallInviteHandler OnCallInvite;
        public event AWCallProceedingHandler OnCallProceeding;
        public event AWCallRingingHandler OnCallRinging;
        public event AWCallUpdateHandler OnCallUpdate;
        public event AWCallAckHandler OnCallAck;
        public event AWCallAnsweredHandler OnCallAnswered;
        public event AWCallReInviteHandler OnCallReInviteSDP;
        public event AWCallHoldHandler OnCallHold;
        public event AWCallCloseHandler OnCallClose;
        public event AWCallActiveHandler OnCallActive;
        public event EventHandler<RemotePartUpdateArgs> OnRemotePartUpdate;
        public event EventHandler<SipNotifyArgs> OnSipNotify;
        public event EventHandler<FailureArgs> OnFailure;
        public event AWChatCloseHandler OnChatClose;
        public event AWChatNewHandler OnChatNew;
        public event AWChatEstablishedHandler OnChatEstablished;
        public event AWFeaturesHandler OnFeaturesReceive;
        public event AWFeatureCodeChangeHandler OnFeatureCodeChanged;
        public event AWFileTransferHandler OnFileTransferNew;
        public event AWFileTransferStatusHandler OnFileTransferReceiveStart;
        public event AWFileTransferSendHandler OnFileTransferSendStart;
        public event AWFileTransferStatusHandler OnFileTransferCancel;
        public event AWPresenceHandler OnPresenceChange;
        public event AWRegisterHandler OnRegisterStatus;
        public event AWVoicemailHandler OnVoiceMail;
        #endregion

        #region start and stop
        /// <summary>
        /// The engine itself was initialised by AmsipPhone.
        /// </summary>
        public void Init(int debugLevel, string userAgent)
        {
            // Only sets the flag; the debug level and user agent are not used here.
            IsInitialized = true;
        }

        public void Start(bool keepAlive, string protocol, int listeningPort, int portFrom, int dscp, string stunServer,
            bool enablePrack, bool srtp, int dnsMode, bool isSubscriptionEnabled = true, string acmeIP = "",
            string acmePort = "", string acmeProtocol = "", string acmeProxyIP = "", string acmeProxyPort = "",
            string acmeProxyUser = "", string acmeProxyPwd = "")
        {
            // Of all the Start parameters, only the protocol, the listening port and this flag are
            // used.
            _isSubscriptionEnabled = isSubscriptionEnabled;
            // A negative result throws before the thread is started, so IsStarted stays false.
            if (SipUA.NetworkStart(protocol, listeningPort) < 0)
                throw new Exception("Cant start the network on " + protocol + " port " + listeningPort);
            _isRunning = true;
            _eventThread = ThreadUtils.StartBackgroundThread(eventLoop, t => t.Name = "PBX_Default_Events", true);
            IsStarted = true;
        }

        public void Reset()
        {
            // Reset is the same teardown as Dispose.
            Dispose();
        }

        /// <summary>
        /// Stops the event thread and the engine, so the next Init starts afresh.
        /// </summary>
        public void Dispose()
        {
            // Cleared first, so the loop leaves once its current round ends.
            _isRunning = false;
            // There is no join when Dispose runs on the event thread itself, since that thread
            // would wait on itself. The join waits at most two seconds, so the loop may still be
            // running when Quit is called.
            if (_eventThread != null && _eventThread != Thread.CurrentThread)
                _eventThread.Join(2000);
            _eventThread = null;
            // After the engine quits, the tables are emptied so that ids from the old engine
            // cannot match events of a new one.
            SipUA.Quit();
            lock (_lock)
            {
                _accounts.Clear();
                _sessions.Clear();
                _subscriptions.Clear();
            }
            IsStarted = false;
            IsInitialized = false;
        }
        #endregion

        #region accounts
        /// <summary>
        /// Domain and gateway are ignored. This call does not make the account main by itself: main
        /// is whichever account is first in _accounts.
        /// </summary>
        public int RegisterMain(string accountId, ParsedAddress identification, string userName, string password, string realm,
            string domain, string gateway, string proxy, string outboundProxy, int reregister, List<FeatureCode> featureList)
        {
            return Register(accountId, identification, userName, password, realm, proxy, outboundProxy, reregister, featureList);
        }

        public int Register(string accountId, ParsedAddress identification, string userName, string password, string realm,
            string proxy, string outboundProxy, int reregister, List<FeatureCode> featureList)
        {
            // The credentials are handed to the engine before the REGISTER goes out, so they are
            // there when the registrar challenges.
            SipUA.OptionSetPasswordForUsername(identification.SipUriUser, realm, userName, password);
            var account = new Account { Id = accountId, Identity = identification, Proxy = proxy, OutboundProxy = outboundProxy, Features = featureList };
            lock (_lock)
            {
                // Registering an existing accountId replaces its entry, and the new entry goes to
                // the end of the list. With accounts A and B, registering A again makes B the main
                // account.
                _accounts.RemoveAll(a => a.Id == accountId);
                _accounts.Add(account);
                // Called inside the lock, so a registration event blocked in accountByRid only
                // looks once Rid is set.
                account.Rid = SipUA.RegisterStart(identification.FullUri, proxy, reregister, outboundProxy);
            }
            return account.Rid;
        }

        public void UnRegister(int rid)
        {
            // An unknown rid does nothing.
            Account account = accountByRid(rid);
            if (account == null)
                return;
            // The success that answers this stop is reported as UNREGISTERED by onRegistration.
            account.IsUnregistering = true;
            SipUA.RegisterStop(rid);
        }

        public object PBXCode(string name)
        {
            // The only known name is RejectCode, which gives 486; any other name yields null.
            if (name == "RejectCode")
                return 486;
            return null;
        }
        #endregion

        #region calls
        public bool Hold(int cid, bool value, string musicFilePath = "")
        {
            // Returns false for an unknown cid. Otherwise it returns true only when the engine
            // call returns 0.
            Session session = sessionById(cid);
            if (session == null)
                return false;
            return (value ? SipUA.SessionHold(session.Did, musicFilePath) : SipUA.SessionOffHold(session.Did)) == 0;
        }

        /// <summary>
        /// The offered call is sent on to url with 302 and ends here.
        /// </summary>
        public bool Redirect(int tid, int did, string url)
        {
            // The caller passes tid and did, not cid, so the session is found by its dialog id
            // before the redirect.
            Session redirected;
            lock (_lock)
                redirected = _sessions.Values.FirstOrDefault(s => s.Did == did);
            // On failure the session is kept and no event is raised.
            if (SipUA.SessionRedirect(tid, did, 302, url) < 0)
                return false;
            // A dialog with no tracked session still counts as redirected and returns true.
            if (redirected != null)
            {
                lock (_lock)
                    _sessions.Remove(redirected.Cid);
                if (OnCallClose != null)
                    OnCallClose(redirected.Cid, Call_FailureReason.NONE);
            }
            return true;
        }

        /// <summary>
        /// Attended transfer: the party of sourceDid is asked to call the party of destDid in place
        /// of this phone's dialog with it.
        /// </summary>
        public bool Refer(int sourceDid, int destDid)
        {
            Session destination;
            // The destination dialog is found by its did; an unknown did returns false before
            // anything is sent.
            lock (_lock)
                destination = _sessions.Values.FirstOrDefault(s => s.Did == destDid);
            if (destination == null)
                return false;
            // The engine writes the Refer-To value into this 1024-character buffer. It is built
            // from the destination's URI plus a Replaces parameter carrying the destination's
            // Call-ID.
            var referTo = new StringBuilder(1024);
            if (SipUA.MessageAddHeaderToUri(Spliter.Parse(destination.Remote).SipUri, "Replaces", destination.CallId, referTo, (uint)referTo.Capacity) < 0)
                return false;
            // The main account's URI goes along as the referring party.
            return SipUA.SessionRefer(sourceDid, referTo.ToString(), mainAccount().Identity.FullUri) >= 0;
        }

        public bool Forward(int did, string url)
        {
            Account main = mainAccount();
            // Returns false when no account has been registered.
            return main != null && SipUA.SessionRefer(did, url, main.Identity.FullUri) >= 0;
        }

        public bool SetLineStatus(StateCode statusCode)
        {
            Account main = mainAccount();
            if (main == null)
                return false;
            // Publishes presence with an expiry of "3600" and, as the text/plain body, the
            // lower-cased name of the status.
            return SipUA.PublishSend(main.Identity.SipUri, main.Identity.FullUri, main.Proxy, main.OutboundProxy, "presence", "3600",
                "text/plain", statusCode.ToString().ToLower()) >= 0;
        }
        #endregion

        #region features and subscriptions
        /// <summary>
        /// Switches the feature to its IsOn state by calling its enable or disable value.
        /// </summary>
        public void FeatureCodeChange(string accountId, FeatureCode featureCode)
        {
            Account account;
            lock (_lock)
                account = _accounts.Find(a => a.Id == accountId);
            // IsOn is nullable: only true picks the enable value, while false and null both pick
            // the disable value.
            string value = featureCode.IsOn == true ? featureCode.EnableOrSubscribe : featureCode.DisableOrNotify;
            int cid = -1;
            // With no such account, or with an empty value, cid stays -1 and OnFailure is raised.
            if (account != null && !string.IsNullOrEmpty(value))
            {
                string host = account.Identity.Host;
                lock (_lock)
                {
                    // A session without media is sent to the code as a user at the identity's
                    // host; a value of 72 and a host h give sip:72@h.
                    cid = SipUA.SessionStartWithoutMedia(account.Identity.FullUri, "sip:" + value + "@" + host, account.Proxy, account.OutboundProxy);
                    // The session is stored in the same locked step as the start, so its answer
                    // finds the AccountId and Feature. Without that, outgoing() would take the
                    // session up without them.
                    if (cid >= 0)
                        _sessions[cid] = new Session { Cid = cid, Kind = SessionKind.Feature, Direction = Call_Direction.OUTGOING, AccountId = accountId, Feature = featureCode };
                }
            }
            // The message includes the value, which may be empty.
            if (cid < 0 && OnFailure != null)
                OnFailure(this, new FailureArgs("Feature code " + value + " not sent", true));
        }

        public List<FeatureCode> FeatureCodeGet(string accountId)
        {
            lock (_lock)
            {
                Account account = _accounts.Find(a => a.Id == accountId);
                // Returns the account's own list, or null for an unknown id.
                return account == null ? null : account.Features;
            }
        }

        public void FeatureCodeSendInit()
        {
            // Unlike SubscribeToEvents, this ignores _isSubscriptionEnabled.
            subscribe("as-feature-event", "application/x-as-feature-event");
        }

        public void SubscribeToEvents()
        {
            if (!_isSubscriptionEnabled)
                return;
            subscribe("presence", "application/presence-list");
            subscribe("message-summary", "application/simple-message-summary");
            subscribe("as-feature-event", "application/x-as-feature-event");
        }

        public void RemoveSubscriptions()
        {
            lock (_lock)
            {
                // Only subscriptions that have been answered are in the list; those still pending
                // are not removed.
                foreach (int did in _subscriptions)
                    SipUA.SubscriptionRemove(did);
                _subscriptions.Clear();
            }
        }

        private void subscribe(string evt, string accept)
        {
            Account main = mainAccount();
            if (main == null)
                return;
            // The expiry is 3600 and the result is ignored; the dialog id is recorded only when
            // SUBSCRIPTION_ANSWERED arrives.
            SipUA.SubscriptionStart(main.Identity.FullUri, main.Identity.SipUri, main.Proxy, main.OutboundProxy, evt, accept, 3600);
        }
        #endregion

        #region engine events
        private void eventLoop()
        {
            // The flag is checked only between rounds.
            while (_isRunning)
            {
                eXosip_event evt = new eXosip_event();
                // A non-zero result means no event was taken, so there is nothing to handle or
                // release.
                if (SipUA.EventGet(ref evt) != 0)
                    continue;
                // Handler exceptions are logged here so that one bad event does not end the
                // thread.
                try
                {
                    handleEvent(evt);
                }
                catch (Exception ex)
                {
                    ex.Log("AmsipWrapper.eventLoop");
                }
                // Released whether or not the handler threw, so handlers must not keep the request
                // or response pointers after returning.
                SipUA.EventRelease(ref evt);
            }
        }

        private void handleEvent(eXosip_event evt)
        {
            // Event types not listed here are released without any action.
            switch (evt.type)
            {
                case eXosip_event_type.EXOSIP_REGISTRATION_SUCCESS:
                case eXosip_event_type.EXOSIP_REGISTRATION_FAILURE:
                    onRegistration(evt);
                    break;
                case eXosip_event_type.EXOSIP_CALL_INVITE:
                    onInvite(evt);
                    break;
                case eXosip_event_type.EXOSIP_CALL_REINVITE:
                    onReinvite(evt);
                    break;
                case eXosip_event_type.EXOSIP_CALL_PROCEEDING:
                case eXosip_event_type.EXOSIP_CALL_RINGING:
                    onProvisional(evt);
                    break;
                case eXosip_event_type.EXOSIP_CALL_ANSWERED:
                    onAnswered(evt);
                    break;
                case eXosip_event_type.EXOSIP_CALL_ACK:
                    onAck(evt);
                    break;
                case eXosip_event_type.EXOSIP_CALL_REDIRECTED:
                    onRedirected(evt);
                    break;
                case eXosip_event_type.EXOSIP_CALL_REQUESTFAILURE:
                case eXosip_event_type.EXOSIP_CALL_SERVERFAILURE:
                case eXosip_event_type.EXOSIP_CALL_GLOBALFAILURE:
                    // With no response the call counts as unreachable and closes as
                    // SERVICE_UNAVAILABLE. Otherwise the response code picks the reason.
                    onClosed(evt, failureReason(code(evt.response), evt.response == IntPtr.Zero));
                    break;
                case eXosip_event_type.EXOSIP_CALL_CANCELLED:
                    onClosed(evt, Call_FailureReason.MISSED);
                    break;
                case eXosip_event_type.EXOSIP_CALL_CLOSED:
                    onClosed(evt, Call_FailureReason.RELEASED);
                    break;
                case eXosip_event_type.EXOSIP_CALL_RELEASED:
                    // A chat closed here ends here too; calls and files end with their own calls.
                    Session released = sessionById(evt.cid);
                    if (released != null && released.Kind == SessionKind.Chat)
                        onClosed(evt, Call_FailureReason.NONE);
                    break;
                case eXosip_event_type.EXOSIP_CALL_MESSAGE_NEW:
                    onDialogRequest(evt);
                    break;
                case eXosip_event_type.EXOSIP_SUBSCRIPTION_ANSWERED:
                    // The subscription's dialog id is kept so RemoveSubscriptions can end it.
                    lock (_lock)
                        _subscriptions.Add(evt.did);
                    break;
                case eXosip_event_type.EXOSIP_SUBSCRIPTION_NOTIFY:
                    onNotify(evt);
                    break;
            }
        }

        private void onRegistration(eXosip_event evt)
        {
            // Events for a rid with no account are ignored.
            Account account = accountByRid(evt.rid);
            if (account == null)
                return;
            // Gives 0 when there is no response.
            int answer = code(evt.response);
            Register_Status status;
            // A success during unregistration reports UNREGISTERED. For failures, no response
            // gives FAILURE_CONNECTION, 407 gives UNAUTHORIZED, and an unlisted code such as 503
            // gives FAILURE.
            if (evt.type == eXosip_event_type.EXOSIP_REGISTRATION_SUCCESS)
                status = account.IsUnregistering ? Register_Status.UNREGISTERED : Register_Status.SUCCESS;
            else if (evt.response == IntPtr.Zero)
                status = Register_Status.FAILURE_CONNECTION;
            else if (answer == 401 || answer == 407)
                status = Register_Status.UNAUTHORIZED;
            else if (answer == 403)
                status = Register_Status.FAILURE_LOGIN;
            else if (answer == 404)
                status = Register_Status.NOT_FOUND;
            else if (answer == 408)
                status = Register_Status.TIMED_OUT;
            else
                status = Register_Status.FAILURE;
            // Only SUCCESS leaves the account registered. The unregistering flag is cleared after
            // every result, so the next success is a normal one.
            account.IsRegistered = status == Register_Status.SUCCESS;
            account.IsUnregistering = false;
            // The detail is the response code as text, or the engine's textinfo when there is no
            // code.
            if (OnRegisterStatus != null)
                OnRegisterStatus(evt.rid, status, answer > 0 ? answer.ToString() : SipUA.GetString(evt.textinfo));
        }

        private void onInvite(eXosip_event evt)
        {
            string body = bodyOf(evt.request);
            string remote = header(evt.request, "From");
            // For an incoming call, the local party is the To header, reduced to its NotifyUri.
            string local = Spliter.Parse(header(evt.request, "To")).NotifyUri;
            // Stored under the call id, replacing any session already kept for that id.
            var session = new Session { Cid = evt.cid, Did = evt.did, Kind = kindOf(body), Direction = Call_Direction.INCOMING, Remote = remote, CallId = header(evt.request, "Call-ID") };
            lock (_lock)
                _sessions[evt.cid] = session;

            switch (session.Kind)
            {
                case SessionKind.Chat:
                    // Chats are accepted at once with 200, before OnChatNew is raised.
                    SipUA.SessionAnswer(evt.tid, evt.did, 200, 1);
                    session.IsAnswered = true;
                    if (OnChatNew != null)
                        OnChatNew(Spliter.Parse(remote).InviteUri, evt.cid, evt.did, Call_Direction.INCOMING);
                    return;
                case SessionKind.File:
                    // File offers are not answered here; the handler gets the did and tid to
                    // answer with.
                    if (OnFileTransferNew != null)
                        OnFileTransferNew(evt.cid, Spliter.Parse(remote).InviteUri, evt.did, evt.tid);
                    return;
            }

            // Only an INVITE with a Replaces header is matched to an existing call; otherwise the
            // result is -1.
            int replacedCid = header(evt.request, "Replaces") != null ? SipUA.SessionFindByReplaces(evt.request) : -1;
            Session replaced = replacedCid >= 0 ? sessionById(replacedCid) : null;
            // The replacement is handled only when the replaced call is one this wrapper tracks.
            if (replaced != null)
            {
                // The caller takes the place of the replaced dialog's party: the call keeps going
                // under the new ids and the replaced dialog ends.
                SipUA.SessionAnswer(evt.tid, evt.did, 200, 1);
                session.IsAnswered = true;
                // The new session keeps the direction of the call it replaces.
                session.Direction = replaced.Direction;
                lock (_lock)
                    _sessions.Remove(replacedCid);
                if (OnCallUpdate != null)
                    OnCallUpdate(replacedCid, evt.cid, evt.did, evt.tid, replaced.Direction, remote, local);
                // The old dialog is stopped after OnCallUpdate, so the handler can move from the
                // old id to the new one first.
                SipUA.SessionStop(replacedCid, replaced.Did, 200);
                return;
            }

            // A plain call only gets 180 here; any final answer is left to the OnCallInvite
            // handlers. The video flag is true when the body has an m=video line.
            SipUA.SessionAnswer(evt.tid, evt.did, 180, 0);
            if (OnCallInvite != null)
                OnCallInvite(evt.cid, evt.did, evt.tid, remote, local, Call_State.ALERTING, body.Contains("m=video"));
        }

        private void onReinvite(eXosip_event evt)
        {
            // Re-INVITEs for sessions that are not tracked are ignored.
            Session session = sessionById(evt.cid);
            if (session == null)
                return;
            string body = bodyOf(evt.request);
            // Every tracked re-INVITE gets 200, whatever its offer.
            SipUA.SessionAnswer(evt.tid, evt.did, 200, 1);
            // Hold means the offer has sendonly or inactive, so a recvonly offer is not hold.
            session.IsHold = body.Contains("a=sendonly") || body.Contains("a=inactive");
            // Only calls raise this event; re-INVITEs of chats, files and feature sessions are
            // just answered.
            if (session.Kind == SessionKind.Call && OnCallReInviteSDP != null)
                OnCallReInviteSDP(evt.cid, evt.did, evt.tid, session.Remote, Spliter.Parse(header(evt.request, "To")).NotifyUri,
                    Call_State.CONNECTED, body.Contains("m=video"), session.IsHold);
        }

        private void onProvisional(eXosip_event evt)
        {
            // May take up a session started elsewhere; sessions that are not calls raise nothing.
            Session session = outgoing(evt);
            if (session == null || session.Kind != SessionKind.Call)
                return;
            // For an outgoing call, the local party is the From header.
            string local = Spliter.Parse(header(evt.request, "From")).NotifyUri;
            if (evt.type == eXosip_event_type.EXOSIP_CALL_PROCEEDING)
            {
                if (OnCallProceeding != null)
                    OnCallProceeding(evt.cid, Call_State.PROCEEDING, local);
            }
            else if (OnCallRinging != null)
                OnCallRinging(evt.cid, Call_State.RINGING, false, local);
        }

        private void onAnswered(eXosip_event evt)
        {
            Session session = outgoing(evt);
            if (session == null)
                return;
            // The dialog id and Call-ID are taken from the answer, because a restarted or taken-up
            // session may not have them yet.
            session.Did = evt.did;
            session.CallId = header(evt.response, "Call-ID");
            switch (session.Kind)
            {
                // A Feature session is hung up as soon as it is answered, and the answer is
                // reported as the code having changed.
                case SessionKind.Feature:
                    lock (_lock)
                        _sessions.Remove(evt.cid);
                    SipUA.SessionStop(evt.cid, evt.did, 200);
                    if (OnFeatureCodeChanged != null)
                        OnFeatureCodeChanged(session.AccountId, session.Feature);
                    return;
                case SessionKind.Chat:
                    session.IsAnswered = true;
                    if (OnChatEstablished != null)
                        OnChatEstablished(session.Remote, evt.cid, evt.did);
                    return;
                case SessionKind.File:
                    session.IsAnswered = true;
                    if (OnFileTransferSendStart != null)
                        OnFileTransferSendStart(evt.cid, evt.did);
                    return;
            }
            // A second answer on an answered call answers this phone's own re-INVITE. Hold is read
            // from the offer that was sent, not from the answer.
            if (session.IsAnswered)
            {
                // The answer to this phone's own re-INVITE (hold, unhold, video).
                string offer = bodyOf(evt.request);
                if (OnCallHold != null)
                    OnCallHold(evt.cid, evt.did, offer.Contains("a=sendonly") || offer.Contains("a=inactive"));
                return;
            }
            session.IsAnswered = true;
            if (OnCallAnswered != null)
                OnCallAnswered(evt.cid, evt.did, Call_State.CONNECTED, null);
            // When the answer's To names another NotifyUri than the stored remote, the remote
            // becomes that To header and OnRemotePartUpdate is raised before OnCallActive.
            ParsedAddress answeredBy = Spliter.Parse(header(evt.response, "To"));
            if (answeredBy.NotifyUri != Spliter.Parse(session.Remote).NotifyUri)
            {
                session.Remote = header(evt.response, "To");
                if (OnRemotePartUpdate != null)
                    OnRemotePartUpdate(this, new RemotePartUpdateArgs(evt.cid, session.Remote));
            }
            if (OnCallActive != null)
                OnCallActive(evt.cid);
        }

        private void onAck(eXosip_event evt)
        {
            Session session = sessionById(evt.cid);
            if (session == null)
                return;
            // For a file transfer, the ACK of the answer starts the receiving side.
            if (session.Kind == SessionKind.File)
            {
                if (OnFileTransferReceiveStart != null)
                    OnFileTransferReceiveStart(evt.cid);
                return;
            }
            if (session.Kind != SessionKind.Call)
                return;
            // The first ACK of an incoming call, which is still unanswered, passes false and
            // raises OnCallActive. ACKs after re-INVITEs pass null and raise only OnCallAck.
            bool first = !session.IsAnswered;
            session.IsAnswered = true;
            // The hold state of a re-INVITE went out with OnCallReInviteSDP already.
            if (OnCallAck != null)
                OnCallAck(evt.cid, Call_State.CONNECTED, first ? (bool?)false : null);
            if (first && OnCallActive != null)
                OnCallActive(evt.cid);
        }

        /// <summary>
        /// 302: the call goes on to the Contact of the answer under a new id.
        /// </summary>
        private void onRedirected(eXosip_event evt)
        {
            // May take up the session from its INVITE.
            Session session = outgoing(evt);
            Account main = mainAccount();
            string contact = header(evt.response, "Contact");
            // Without a tracked session, a main account or a Contact, the call ends as
            // WRONG_NUMBER.
            if (session == null || main == null || string.IsNullOrEmpty(contact))
            {
                onClosed(evt, Call_FailureReason.WRONG_NUMBER);
                return;
            }
            startInPlaceOf(session, contact, main);
        }

        private void startInPlaceOf(Session session, string url, Account main)
        {
            int cid;
            lock (_lock)
            {
                // The old session goes first, and the new one is stored in the same locked step,
                // so events for the new id find it.
                _sessions.Remove(session.Cid);
                // Did stays -1 until onAnswered sets it. Remote is the URL without angle brackets
                // or headers.
                cid = SipUA.SessionStart(main.Identity.FullUri, url, main.Proxy, main.OutboundProxy);
                if (cid >= 0)
                    _sessions[cid] = new Session { Cid = cid, Did = -1, Kind = SessionKind.Call, Direction = Call_Direction.OUTGOING, Remote = plainUri(url) };
            }
            // If the engine refuses the new call, the old id is closed with SERVICE_UNAVAILABLE.
            if (cid < 0)
            {
                if (OnCallClose != null)
                    OnCallClose(session.Cid, Call_FailureReason.SERVICE_UNAVAILABLE);
                return;
            }
            // Handlers are told to move from the old id to the new one; did and tid are -1 because
            // no dialog exists yet.
            if (OnCallUpdate != null)
                OnCallUpdate(session.Cid, cid, -1, -1, Call_Direction.OUTGOING, plainUri(url), main.Identity.NotifyUri);
        }

        private void onClosed(eXosip_event evt, Call_FailureReason reason)
        {
            // outgoing() can create a session for an untracked id that has a request, only for it
            // to be removed here with its close event.
            Session session = outgoing(evt);
            if (session == null)
                return;
            // Removed before the events, so a handler sees the session already gone.
            lock (_lock)
                _sessions.Remove(evt.cid);
            switch (session.Kind)
            {
                case SessionKind.Call:
                    if (OnCallClose != null)
                        OnCallClose(evt.cid, reason);
                    break;
                case SessionKind.Chat:
                    if (OnChatClose != null)
                        OnChatClose(Spliter.Parse(session.Remote).InviteUri, evt.cid, reason != Call_FailureReason.RELEASED, session.Direction, reason);
                    break;
                case SessionKind.File:
                    if (OnFileTransferCancel != null)
                        OnFileTransferCancel(evt.cid);
                    break;
                case SessionKind.Feature:
                    if (OnFailure != null)
                        OnFailure(this, new FailureArgs(code(evt.response) + " " + session.Feature.Name, true));
                    break;
            }
        }

        /// <summary>
        /// REFER: the call goes on to the Refer-To address and the dialog with the transferor
        /// ends. INFO and NOTIFY are answered and handed on.
        /// </summary>
        private void onDialogRequest(eXosip_event evt)
        {
            var info = new am_messageinfo();
            SipUA.MessageGetMessageinfo(evt.request, ref info);
            string method = SipUA.GetString(info.method);
            Session session = sessionById(evt.cid);
            // REFER is acted on only for a tracked session while a main account exists. Any other
            // request, including such a REFER when one of those is missing, gets 200 and goes out
            // through OnSipNotify.
            if (method == "REFER" && session != null && mainAccount() != null)
            {
                // The order is: 202 to the transferor, then its dialog is stopped, then a new call
                // to Refer-To takes the old id's place through OnCallUpdate.
                SipUA.SessionAnswerRequest(evt.tid, evt.did, 202);
                string referTo = header(evt.request, "Refer-To");
                SipUA.SessionStop(evt.cid, evt.did, 200);
                startInPlaceOf(session, referTo, mainAccount());
                return;
            }
            SipUA.SessionAnswerRequest(evt.tid, evt.did, 200);
            if (OnSipNotify != null)
                OnSipNotify(this, new SipNotifyArgs(header(evt.request, "Event") ?? method, header(evt.request, "Content-Type"), bodyOf(evt.request)));
        }

        private void onNotify(eXosip_event evt)
        {
            // A missing Event header becomes empty and matches no case, so the NOTIFY is dropped.
            string evtName = header(evt.request, "Event") ?? string.Empty;
            // The body is split into non-empty lines on CRLF or LF.
            string[] lines = bodyOf(evt.request).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Account main = mainAccount();
            switch (evtName)
            {
                case "presence":
                    foreach (string line in lines)
                    {
                        // Each line must be exactly "user status" separated by one space. The user
                        // is expanded to sip:user@host of the main account, so "201 dnd" gives DND
                        // for sip:201@host.
                        string[] parts = line.Split(' ');
                        if (parts.Length == 2 && OnPresenceChange != null && main != null)
                            OnPresenceChange(presence(parts[1]), Spliter.Parse("sip:" + parts[0] + "@" + main.Identity.Host));
                    }
                    break;
                case "message-summary":
                    // Waiting when any line starts with "Messages-Waiting: yes".
                    bool waiting = lines.Any(l => l.StartsWith("Messages-Waiting: yes"));
                    // Substring(14) drops the 14 characters of "Voice-Message:", so
                    // "Voice-Message: 2/5" yields "2/5". When no such line exists, the counts are
                    // "0/0".
                    string counts = lines.Where(l => l.StartsWith("Voice-Message:")).Select(l => l.Substring(14).Trim()).FirstOrDefault() ?? "0/0";
                    string[] numbers = counts.Split('/');
                    if (OnVoiceMail != null)
                        OnVoiceMail(waiting, int.Parse(numbers[0]), int.Parse(numbers[1]));
                    break;
                case "as-feature-event":
                    var items = new List<Feature_Item>();
                    foreach (string line in lines)
                    {
                        string[] parts = line.Split(' ');
                        // Lines must be "name state"; only an exact "on" counts as on.
                        if (parts.Length == 2)
                            items.Add(new Feature_Item(parts[0], parts[1] == "on", string.Empty));
                    }
                    // Raised even when no line matched and the list is empty.
                    if (OnFeaturesReceive != null)
                        OnFeaturesReceive(items);
                    break;
            }
        }
        #endregion

        #region helpers
        private Session sessionById(int cid)
        {
            lock (_lock)
            {
                Session session;
                // Returns null for an untracked id.
                return _sessions.TryGetValue(cid, out session) ? session : null;
            }
        }

        /// <summary>
        /// The session of an event; one that this phone started elsewhere (a chat, a file, a call
        /// of AmsipCalls) is taken up from its INVITE.
        /// </summary>
        private Session outgoing(eXosip_event evt)
        {
            lock (_lock)
            {
                Session session;
                // A tracked session is returned as it is.
                if (_sessions.TryGetValue(evt.cid, out session))
                    return session;
                // Without a request there is no INVITE to take the session from.
                if (evt.request == IntPtr.Zero)
                    return null;
                // A taken-up session is classed from its INVITE body, marked OUTGOING, and given
                // the To header as its remote.
                session = new Session { Cid = evt.cid, Did = evt.did, Kind = kindOf(bodyOf(evt.request)), Direction = Call_Direction.OUTGOING, Remote = header(evt.request, "To") };
                _sessions[evt.cid] = session;
                return session;
            }
        }

        private Account accountByRid(int rid)
        {
            lock (_lock)
                return _accounts.Find(a => a.Rid == rid);
        }

        /// <summary>
        /// The first account registered, the main one.
        /// </summary>
        private Account mainAccount()
        {
            lock (_lock)
                return _accounts.FirstOrDefault();
        }

        private static SessionKind kindOf(string body)
        {
            // The order matters: an offer with both m=audio and m=text is a Chat. A body with no
            // m= line, including an empty one, is a Feature session.
            if (body.Contains("m=text"))
                return SessionKind.Chat;
            if (body.Contains("m=udpftp"))
                return SessionKind.File;
            if (!body.Contains("m="))
                return SessionKind.Feature;
            return SessionKind.Call;
        }

        /// <summary>
        /// Drops a leading angle bracket and everything from the first ? or &gt;, so
        /// "&lt;sip:a@h?Replaces=x&gt;" gives "sip:a@h".
        /// </summary>
        private static string plainUri(string url)
        {
            string uri = url.Trim().TrimStart('<');
            int end = uri.IndexOfAny(new[] { '?', '>' });
            return end >= 0 ? uri.Substring(0, end) : uri;
        }

        private static Presence_Status presence(string status)
        {
            // Matching is case-sensitive; any other text is UNKNOWN.
            switch (status)
            {
                case "online": return Presence_Status.ONLINE;
                case "offline": return Presence_Status.OFFLINE;
                case "phone": return Presence_Status.PHONE;
                case "dnd": return Presence_Status.DND;
            }
            return Presence_Status.UNKNOWN;
        }

        private static Call_FailureReason failureReason(int answer, bool unreachable)
        {
            // Checked before the code, so a missing response is never read as a code.
            if (unreachable)
                return Call_FailureReason.SERVICE_UNAVAILABLE;
            switch (answer)
            {
                case 404: return Call_FailureReason.WRONG_NUMBER;
                case 408: return Call_FailureReason.NO_ANSWER;
                case 480: return Call_FailureReason.USER_UNAVAILABLE;
                case 415:
                case 488: return Call_FailureReason.UNSUPPORTED_MEDIA_TYPE;
                case 486:
                case 600:
                case 603: return Call_FailureReason.REJECTED;
                case 487: return Call_FailureReason.RELEASED;
            }
            // Unlisted 5xx codes are SERVER_ERROR; anything else, such as 403 or 0, is REJECTED.
            return answer >= 500 && answer < 600 ? Call_FailureReason.SERVER_ERROR : Call_FailureReason.REJECTED;
        }

        private static int code(IntPtr message)
        {
            // A zero pointer, or a message whose info cannot be read, gives 0.
            if (message == IntPtr.Zero)
                return 0;
            var info = new am_messageinfo();
            return SipUA.MessageGetMessageinfo(message, ref info) == 0 ? info.answer_code : 0;
        }

        private static string header(IntPtr message, string name)
        {
            // Returns null when there is no message or the header is absent.
            if (message == IntPtr.Zero)
                return null;
            var value = new am_header();
            return SipUA.MessageGetHeader(message, name, ref value) == 0 ? value.val : null;
        }

        private static string bodyOf(IntPtr message)
        {
            var body = new am_bodyinfo();
            // Only the first body is read, and a missing message or body gives an empty string.
            if (message == IntPtr.Zero || SipUA.MessageGetBodyinfo(message, 0, ref body) < 0)
                return string.Empty;
            // Read as an ANSI string, and the body info is released after the copy.
            string text = Marshal.PtrToStringAnsi(body.attachment) ?? string.Empty;
            SipUA.MessageReleaseBodyinfo(ref body);
            return text;
        }
        #endregion
    }
}
