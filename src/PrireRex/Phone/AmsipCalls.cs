/*
 * Keeps the phone's list of active calls and turns SIP stack events and headset button presses
 * into call state changes and into events for the rest of the program. Init subscribes handlers to
 * AmsipPhone and AmsipHid, and these must be in place before any call events arrive. Each handler
 * finds its Call in _callList by Cid, updates the call's fields, raises this class's own events
 * and usually ends in ChangeState, which drives the ringer and reports the status. Public actions
 * such as InitiateCall, Accept, Hangup and Forward call SipUA or AmsipPhone directly. Hold and
 * video changes are only queued; a background thread started by the static constructor sends them
 * later and queues them again when the PBX asks for a retry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PrireRex.Amsip;
using PrireRex.Number;
using PrireRex.PBX;

namespace PrireRex.Phone
{
    public static class AmsipCalls
    {
        /// <summary>
        /// Every tracked call, incoming and outgoing, in the order it was added. Most operations
        /// look a call up here by Cid, and the call counts are computed from it. Entries leave only
        /// through removeCall.
        /// </summary>
        private static List<Call> _callList = new List<Call>();
        /// <summary>
        /// Incoming calls not yet accepted. They are added in WrapperInstance_OnCallInvite and
        /// taken out only by removeIncommingCall, which Accept and AcceptLatestIncomingCall call.
        /// </summary>
        private static System.Collections.ArrayList _incCalls = new System.Collections.ArrayList();
        /// <summary>
        /// VIDEO makes InitiateCall place every call with video. CTI makes InitiateCall hand the
        /// number to AmsipCTI and return null, so no Call object is tracked for that call.
        /// </summary>
        public static DefaultCallType DefaultCallType = DefaultCallType.AUDIO;

        public delegate void CallNewHandler(Call call, bool reinvite);

        /// <summary>
        /// infos is null in every call made from ChangeState; only SetInfo passes a list.
        /// </summary>
        public delegate void CallStatusHandler(int cid, Guid uuid, bool isVideo, Call_Direction direction, Call_State status, bool hasMedia, SortedList<string, string> infos, Call_FailureReason failureReason, string localPart);

        public delegate void CallUpdateHandler(int oldCid, int newCid, Call_Direction direction, string remotePart, string localPart);

        public delegate void CallHoldHandler(Call call, bool hold);

        public delegate void CallInfoHandler(Guid UUID, Call_Direction direction, Call_State state, string remoteId, string remoteName, string localPart, bool hasMedia);

        public delegate void CallChangeVideo(Call call, bool enable);

        public delegate void CallNotesAddHandler(System.Guid uuid, string subject, string message);

        public delegate void CallOpenCalls(int count);

        public delegate void CallActiveHandler(Guid UUID, int cid);

        public delegate void CallMuteHandler(Call call, bool isMuted);

        public static event CallNewHandler OnCallNew;

        public static event CallStatusHandler OnCallStatus;

        public static event CallUpdateHandler OnCallUpdate;

        public static event CallHoldHandler OnCallHold;

        public static event CallHoldHandler OnCallHoldRemote;

        public static event CallInfoHandler OnCallInfo;

        public static event CallChangeVideo OnCallChangeVideo;

        public static event CallNotesAddHandler OnCallNotesAdd;

        public static event CallOpenCalls OnCallOpenCalls;

        public static event CallActiveHandler OnCallActive;

        public static event CallMuteHandler OnCallMuteChange;

        public static event EventHandler<RemotePartUpdateArgs> OnRemotePartUpdate;

        public static event EventHandler<SipNotifyArgs> OnSipNotify;

        public static event EventHandler<FailureArgs> OnFailure;

        /// <summary>
        /// Pending hold and video reinvites in the order they were queued, with at most one entry
        /// per call and action. Every access locks this list.
        /// </summary>
        static List<Reinvite> reinviteQueue;
        /// <summary>
        /// Set whenever a reinvite is queued and reset once the queue is empty, so the worker
        /// thread wakes only while there is work.
        /// </summary>
        static ManualResetEvent newReinvite = new ManualResetEvent(false);

        static AmsipCalls()
        {
            reinviteQueue = new List<Reinvite>();
            // The worker thread is started when the type is first used, which can be before Init,
            // so queued reinvites can be sent even if events are not yet wired up.
            global::Interfaces.ThreadUtils.StartBackgroundThread(ReinviteQueueThread, null, true);
        }


        internal static void Init()
        {
            AmsipPhone.OnCallUpdate += WrapperInstance_OnCallUpdate;
            AmsipPhone.OnCallAck += WrapperInstance_OnCallAck;
            AmsipPhone.OnCallClose += WrapperInstance_OnCallClose;
            AmsipPhone.OnCallAnswered += WrapperInstance_OnCallAnswered;
            AmsipPhone.OnCallProceeding += WrapperInstance_OnCallProceeding;
            AmsipPhone.OnCallRinging += WrapperInstance_OnCallRinging;
            AmsipPhone.OnCallInvite += WrapperInstance_OnCallInvite;
            AmsipPhone.OnCallReInviteSDP += WrapperInstance_OnCallReInviteSDP;
            AmsipPhone.OnCallActive += AmsipPhone_OnCallActive;
            AmsipPhone.OnRemotePartUpdate += AmsipPhone_OnRemotePartUpdate;
            AmsipPhone.OnSipNotify += AmsipPhone_OnSipNotify;
            AmsipPhone.OnFailure += AmsipPhone_OnFailure;
            AmsipHid.OnCallAccept += AmsipHid_OnCallAccept;
            AmsipHid.OnCallHangup += AmsipHid_OnCallHangup;
            AmsipHid.OnCallMute += AmsipHid_OnCallMute;
        }

        /// <summary>
        /// A true value mutes and a false value unmutes; null toggles, based on the call's current
        /// IsMute. Only the first CONNECTED call in the list is affected. sendHid is false because
        /// the request came from the headset, so AmsipHid.CallMute is not called for it.
        /// </summary>
        static void AmsipHid_OnCallMute(bool? value)
        {
            Call currentCall = getCurrentCall();
            if (currentCall == null) return;

            if (value != null)
            {
                if (value.Value)
                    Mute(currentCall.Cid, false);
                else
                    Unmute(currentCall.Cid, false);
            }
            else
            {
                if (!currentCall.IsMute)
                    Mute(currentCall.Cid, false);
                else
                    Unmute(currentCall.Cid, false);
            }

            // Reports IsMute as it is after the change.
            if (null != OnCallMuteChange)
                OnCallMuteChange(currentCall, currentCall.IsMute);
        }

        /// <summary>
        /// Ends every call that is connected or ringing and not on hold. When there is no such
        /// call, the headset is still told the call ended, so its state does not stay stuck.
        /// </summary>
        static void AmsipHid_OnCallHangup()
        {
            List<Call> currentCalls = getCurrentCallHidSpez();

            if (currentCalls.Count == 0)
            {
                AmsipHid.CallEnded();
                return;
            }

            // getCurrentCallHidSpez returns a new list from FindAll. Hangup removes calls from
            // _callList, so walking _callList itself here would throw once the collection changed.
            foreach (Call currentCall in currentCalls)
                Hangup(currentCall.Cid);
        }

        static void AmsipHid_OnCallAccept()
        {
            // Only the first alerting call is answered. It is answered as audio, and the other
            // connected calls are put on hold.
            Call alertedCall = getAlertingCall();
            if (alertedCall != null)
                Accept(false, alertedCall.Cid, true);
        }

        /// <summary>
        /// Unsubscribes everything Init subscribed, so Init after this subscribes each handler once.
        /// </summary>
        public static void Dispose()
        {
            AmsipPhone.OnCallUpdate -= WrapperInstance_OnCallUpdate;
            AmsipPhone.OnCallAck -= WrapperInstance_OnCallAck;
            AmsipPhone.OnCallClose -= WrapperInstance_OnCallClose;
            AmsipPhone.OnCallAnswered -= WrapperInstance_OnCallAnswered;
            AmsipPhone.OnCallProceeding -= WrapperInstance_OnCallProceeding;
            AmsipPhone.OnCallRinging -= WrapperInstance_OnCallRinging;
            AmsipPhone.OnCallInvite -= WrapperInstance_OnCallInvite;
            AmsipPhone.OnCallReInviteSDP -= WrapperInstance_OnCallReInviteSDP;
            AmsipPhone.OnCallActive -= AmsipPhone_OnCallActive;
            AmsipPhone.OnRemotePartUpdate -= AmsipPhone_OnRemotePartUpdate;
            AmsipPhone.OnSipNotify -= AmsipPhone_OnSipNotify;
            AmsipPhone.OnFailure -= AmsipPhone_OnFailure;
            AmsipHid.OnCallAccept -= AmsipHid_OnCallAccept;
            AmsipHid.OnCallHangup -= AmsipHid_OnCallHangup;
            AmsipHid.OnCallMute -= AmsipHid_OnCallMute;
        }

        #region PBX-Event Handling

        /// <summary>
        /// The stack has renumbered a call. The call is found by its old id and moved to the new
        /// one. Cid is updated before hold is called, so the queued unhold reinvite targets the new
        /// id.
        /// </summary>
        static void WrapperInstance_OnCallUpdate(int oldId, int newId, int did, int tid, Call_Direction direction, string remotePart, string localPart)
        {
            // An unknown old id means the call is not tracked here, so the update is ignored.
            Call call = _callList.Find(c => (c.Cid == oldId));
            if (call == null)
                return;

            call.Cid = newId; // PBX call ID
            call.Did = did; // dialog ID
            call.Tid = tid; // transaction ID
            call.Direction = direction;
            call.RemotePart = Spliter.Parse(remotePart);
            hold(call.Cid, false);

            if (OnCallUpdate != null)
                OnCallUpdate(oldId, newId, direction, call.RemotePart.Label, call.LocalPart);
        }

        static void WrapperInstance_OnCallAck(int id, Call_State state, bool? isHold)
        {
            Call call = _callList.Find(c => (c.Cid == id));
            if (call == null)
                return;
            // The stored state is always CONNECTED, but listeners below receive the state value
            // passed in.
            call.State = Call_State.CONNECTED;

            if (isHold != null)
            {
                // A remote hold is reported only when it changes IsHold, so repeated ACKs carrying
                // the same hold state raise no event.
                if (call.IsHold != isHold)
                {
                    call.IsHold = isHold.Value;
                    if (OnCallHoldRemote != null)
                        OnCallHoldRemote(call, isHold.Value);
                }
            }

            if (OnCallInfo != null)
                OnCallInfo(call.UUID, call.Direction, state, call.RemotePart.SipUriUser, call.RemotePart.DisplayName, call.LocalPart, call.IsMedia);

            ChangeState(id, call.UUID, call.LocalPart, call.IsVideo, call.Direction, state, Call_FailureReason.NONE);
        }

        static void WrapperInstance_OnCallClose(int id, Call_FailureReason failureReason)
        {
            Call call = _callList.Find(c => (c.Cid == id));
            if (call == null)
                return;
            // Recording is stopped while the call is still in _callList, because RecordingStop
            // looks the call up by Cid and would find nothing after removeCall.
            if (call.IsRec) RecordingStop(call.Cid, false);
            Call_State state = Call_State.DISCONNECTED;
            // MISSED is only shown to OnCallInfo; ChangeState below still gets DISCONNECTED, with
            // MISSED as the failure reason.
            if (failureReason == Call_FailureReason.MISSED)
                state = Call_State.MISSED;
            if (OnCallInfo != null)
                OnCallInfo(call.UUID, call.Direction, state, call.RemotePart.SipUriUser, call.RemotePart.DisplayName, call.LocalPart, call.IsMedia);
            removeCall(id);
            // This runs after removeCall, so the count that ChangeState checks no longer includes
            // this call.
            ChangeState(id, call.UUID, call.LocalPart, false, call.Direction, Call_State.DISCONNECTED, failureReason);

            // Call sounds are ended only when no connected call remains; an incoming call that is
            // still alerting does not keep them going.
            if (GetConnectedCallsCount() == 0)
            {
                AmsipSound.EndCalls();
            }
        }

        static void WrapperInstance_OnCallAnswered(int id, int did, Call_State state, bool? isHold)
        {
            Call call = _callList.Find(c => (c.Cid == id));
            if (call == null)
                return;

            // Outgoing calls are created with Did -1 in InitiateCall, and this is where they get
            // their dialog ID. Mute, recording and video use that ID.
            call.Did = did;
            call.State = state;

            if (OnCallInfo != null)
                OnCallInfo(call.UUID, Call_Direction.OUTGOING, state, call.RemotePart.SipUriUser, call.RemotePart.DisplayName, call.LocalPart, call.IsMedia);

            ChangeState(id, call.UUID, call.LocalPart, call.IsVideo, call.Direction, state, Call_FailureReason.NONE);
        }

        static void WrapperInstance_OnCallProceeding(int id, Call_State state, string localPart)
        {
            Call call = _callList.Find(c => (c.Cid == id));
            if (call == null)
                return;

            // Proceeding and ringing events report OUTGOING to OnCallInfo whatever call.Direction
            // holds, while ChangeState is given call.Direction.
            call.State = state;
            call.LocalPart = localPart;

            if (OnCallInfo != null)
                OnCallInfo(call.UUID, Call_Direction.OUTGOING, state, call.RemotePart.SipUriUser, call.RemotePart.DisplayName, call.LocalPart, call.IsMedia);

            ChangeState(id, call.UUID, call.LocalPart, call.IsVideo, call.Direction, state, Call_FailureReason.NONE);
        }

        static void WrapperInstance_OnCallRinging(int id, Call_State state, bool hasMedia, string localPart)
        {
            Call call = _callList.Find(c => (c.Cid == id));
            if (call == null)
                return;

            call.State = state;
            call.IsMedia = hasMedia;
            call.LocalPart = localPart;

            if (OnCallInfo != null)
                OnCallInfo(call.UUID, Call_Direction.OUTGOING, state, call.RemotePart.SipUriUser, call.RemotePart.DisplayName, call.LocalPart, call.IsMedia);

            // hasMedia is passed on so that AmsipSound.UpdateRinger can take early media from the
            // remote side into account.
            ChangeState(id, call.UUID, call.LocalPart, call.IsVideo, call.Direction, state, Call_FailureReason.NONE, hasMedia);
        }

        #region invite

        static void WrapperInstance_OnCallInvite(int cid, int did, int tid, string remotePart, string localPart, Call_State state, bool video)
        {
            // This check counts only calls that have this same cid and are connected, alerting or
            // ringing. Such an invite is hung up when no ForwardSecondCallTo target is set, and
            // forwarded to that target otherwise.
            if (getConnectedAlertingRingingCallsCount(cid) > 0)
            {
                if (AmsipPhone.ForwardSecondCallTo.Length == 0)
                {
                    // stop alerting
                    Hangup(cid);
                    return;
                }

                // forward
                Forward(cid, AmsipPhone.ForwardSecondCallTo, AmsipPhone.OnHoldByForward);
                return;
            }
            else if ((getConnectedCallsCount() > 0) && (AmsipPhone.ForwardSecondCallTo.Length > 0))
            {
                // A second call is not listed yet, so it is redirected from its offer.
                AmsipPhone.Redirect(tid, did, AmsipPhone.GetQualifiedNumber(AmsipPhone.ForwardSecondCallTo).InviteUri);
                return;
            }
            else if ((getConnectedCallsCount() > 0) && (AmsipPhone.RejectSecondCall))
            {
                SipUA.SessionAnswer(tid, did, AmsipPhone.PBXCodeInt("RejectCode"), 0);
                return;
            }

            // An invite for a cid that is already listed in some other state, for example
            // DISCONNECTED, adds nothing.
            Call call = _callList.Find(c => (c.Cid == cid));
            if (call != null)
                return;

            // The headset is told about the incoming call before the call is listed and the status
            // is raised.
            AmsipHid.CallIncomming();

            call = new Call(cid, did, tid, remotePart, localPart, video, state, Call_Direction.INCOMING);
            _callList.Add(call);
            if (OnCallOpenCalls != null)
                OnCallOpenCalls(_callList.Count);
            _incCalls.Add(call);
            if (OnCallInfo != null)
                OnCallInfo(call.UUID, Call_Direction.INCOMING, state, call.RemotePart.SipUriUser, call.RemotePart.DisplayName, call.LocalPart, call.IsMedia);

            if (OnCallNew != null)
                OnCallNew(call, false);

            ChangeState(cid, call.UUID, call.LocalPart, call.IsVideo, call.Direction, state, Call_FailureReason.NONE);
        }

        #endregion

        #region reinvite

        /// <summary>
        /// A re-offer from the remote side. The stored state is forced to CONNECTED, because a
        /// reinvite only comes during an established session.
        /// </summary>
        static void WrapperInstance_OnCallReInviteSDP(int cid, int did, int tid, string remotePart, string localPart, Call_State state, bool isVideo, bool? isHold)
        {
            Call call = _callList.Find(c => (c.Cid == cid));
            if (call == null)
                return;
            state = Call_State.CONNECTED;

            Console.WriteLine("REINVITE: isVideo:" + isVideo.ToString() + " isHold:" + isHold);

            // A video change is applied only when the offer is not a hold. OnCallChangeVideo fires
            // only when video is switched on, and it does not fire when video is switched off.
            if (isHold == null || isHold == false)
            {
                if (call.IsVideo != isVideo)
                {
                    call.IsVideo = isVideo;
                    if ((isVideo == true) && (OnCallChangeVideo != null))
                        OnCallChangeVideo(call, isVideo);
                }
            }
            // Unlike the ACK handler, this reports remote hold whenever the offer carries a hold
            // value, even when IsHold has not changed; IsHold itself is left as it is.
            if ((isHold != null) && (OnCallHoldRemote != null))
                OnCallHoldRemote(call, isHold.Value);

            // Listeners receive the offered isVideo. During a hold offer that value can differ
            // from call.IsVideo, which was left unchanged above.
            ChangeState(cid, call.UUID, call.LocalPart, isVideo, call.Direction, state, Call_FailureReason.NONE);
        }

        static void AmsipPhone_OnCallActive(int id)
        {
            Call call = _callList.Find(c => c.Cid == id);
            if (call == null) return;
            if (OnCallActive != null) OnCallActive(call.UUID, id);
        }

        #endregion

        static void AmsipPhone_OnRemotePartUpdate(object sender, RemotePartUpdateArgs e)
        {
            Call call = _callList.Find(c => (c.Cid == e.CallId));
            if (call == null)
                return;

            // The stored remote part is replaced before the event is passed on, so listeners that
            // read the Call see the new value.
            call.RemotePart = Spliter.Parse(e.RemotePart);
            if (OnRemotePartUpdate != null)
                OnRemotePartUpdate(sender, e);
        }

        static void AmsipPhone_OnSipNotify(object sender, SipNotifyArgs e)
        {
            if (OnSipNotify != null)
                OnSipNotify(sender, e);
        }

        static void AmsipPhone_OnFailure(object sender, FailureArgs e)
        {
            if (OnFailure != null)
                OnFailure(sender, e);
        }

        /// <summary>
        /// Common end of most state changes: it may start the call sounds, then updates the ringer
        /// and raises OnCallStatus.
        /// </summary>
        static void ChangeState(int id, Guid uuid, string localPart, bool isVideo, Call_Direction direction, Call_State state, Call_FailureReason failureReason, bool hasMedia = false)
        {
            // When exactly one call exists and an alerting call is found, that one call is the
            // alerting one. For example, a first incoming call in ALERTING starts the call sounds,
            // while a second incoming call, with two calls in total, does not start them again.
            if (GetAllCallsCount() == 1 && getAlertingCall() != null)
            {
                // first call arrived
                AmsipSound.StartCalls();
            }
            AmsipSound.UpdateRinger(state, direction, hasMedia);

            if (OnCallStatus != null)
                OnCallStatus(id, uuid, isVideo, direction, state, hasMedia, null, failureReason, localPart);
        }
        #endregion

        /// <summary>
        /// Re-raises OnCallStatus with the call's current fields and the extra infos. It returns
        /// false when no listed call has this UUID.
        /// </summary>
        public static bool SetInfo(Guid uuid, SortedList<string, string> infos)
        {
            Call call = _callList.Find(c => (c.UUID == uuid));
            if (call == null)
                return false;

            if (OnCallStatus != null)
                OnCallStatus(call.Cid, call.UUID, call.IsVideo, call.Direction, call.State, call.IsMedia, infos, Call_FailureReason.NONE, call.LocalPart);

            return true;
        }

        /// <summary>
        /// 0 means accepted and -3 means retry later. Any other code gives Unknown, which VideoImpl
        /// neither applies nor queues again.
        /// </summary>
        private static ReinviteResult FromAmsipCode(int code)
        {
            switch (code)
            {
                case 0:
                    return ReinviteResult.Successful;
                case -3:
                    return ReinviteResult.RetryLater;
            }

            return ReinviteResult.Unknown;
        }

        /// <summary>
        /// Sends the queued reinvites one at a time. WaitOne(100) returns within 100 ms, so the
        /// loop also polls while an entry is still too new to send.
        /// </summary>
        private static void ReinviteQueueThread()
        {
            while (true)
            {
                try
                {
                    if (!newReinvite.WaitOne(100))
                        continue;

                    Reinvite reinvite = null;
                    lock (reinviteQueue)
                    {
                        // Only the head of the queue is checked. Each entry is stamped when it is
                        // queued, so every reinvite waits more than 100 ms. For example, a hold
                        // queued at t=0 is sent on the first pass after t=100 ms, and entries
                        // behind it wait their turn.
                        if (reinviteQueue.Count > 0 && reinviteQueue[0].IsOldEnoughToRetry(100))
                        {
                            reinvite = reinviteQueue[0];
                            reinviteQueue.RemoveAt(0);
                        }

                        // The event is reset only when the queue is empty. When an entry was too
                        // new to send, or more entries remain, the event stays set and the loop
                        // keeps coming back.
                        if (reinviteQueue.Count == 0)
                            newReinvite.Reset();
                    }

                    // The SIP work runs outside the lock, so QueueReinvite callers are not blocked
                    // while a hold or video request is sent.
                    if (reinvite != null)
                    {
                        switch (reinvite.Action)
                        {
                            case ReinviteAction.Video:
                                VideoImpl(reinvite.CallId, reinvite.DesiredState);
                                break;
                            case ReinviteAction.Hold:
                                holdImpl(reinvite.CallId, reinvite.DesiredState);
                                break;
                        }
                    }
                }
                catch
                {
                    // nothing to do here
                }
            }
        }

        /// <summary>
        /// One pending hold or video request for a call. DesiredState true means hold on or video
        /// on.
        /// </summary>
        public class Reinvite
        {
            public ReinviteAction Action { get; set; }
            public int CallId { get; set; }
            public bool DesiredState { get; set; }
            public DateTime LastFailedAttemptTime { get; set; }

            /// <summary>
            /// The comparison is strict. The worker loop passes 100 ms, not the default of 500 ms.
            /// </summary>
            public bool IsOldEnoughToRetry(int intervalMs = 500)
            {
                return (DateTime.Now - LastFailedAttemptTime) > TimeSpan.FromMilliseconds(intervalMs);
            }
        }


        private static void QueueReinvite(Reinvite reinvite)
        {
            lock (reinviteQueue)
            {
                // Only the newest request per call and action is kept: a hold followed by an
                // unhold before the first is sent leaves just the unhold. The list is edited in
                // place, so this method and the loop lock the same object.
                reinviteQueue.RemoveAll(r => (r.CallId == reinvite.CallId && r.Action == reinvite.Action));
                reinviteQueue.Add(reinvite);
                // Set happens inside the same lock as the loop's empty check and Reset, so a
                // request queued at that moment cannot be left waiting with the event reset.
                newReinvite.Set();
            }
        }

        /// <summary>
        /// Only queues the request; VideoImpl runs later on the worker thread.
        /// </summary>
        public static void Video(int id, bool enableVideo)
        {
            QueueReinvite(new Reinvite() { Action = ReinviteAction.Video, DesiredState = enableVideo, CallId = id, LastFailedAttemptTime = DateTime.Now });
        }

        public static void VideoImpl(int id, bool enableVideo)
        {
            // No video change is sent while unregistered or once the connected-call count, this
            // call included, is past MaxAudioCalls, and the request is dropped rather than queued
            // again.
            if (!AmsipPhone.IsRegistered || GetConnectedCallsCount() > AmsipPhone.MaxAudioCalls)
                return;
            // An id of zero or less is ignored.
            if (id <= 0)
                return;

            Call call = _callList.Find(c => (c.Cid == id));
            if (call == null)
                return;

            // Starts as Successful, so when the video state already matches the request nothing is
            // sent and nothing is queued again.
            ReinviteResult result = ReinviteResult.Successful;

            if (call.IsVideo != enableVideo)
            {
                // The second argument to SessionRejectVideo follows the pairing Accept uses: 0
                // with video and 1 without. It is set to 0 before video is added, and to 1 after
                // video is stopped.
                if (enableVideo)
                {
                    SipUA.SessionRejectVideo(call.Did, 0);
                    result = FromAmsipCode(SipUA.SessionAddVideo(call.Did));
                }
                else
                {
                    result = FromAmsipCode(SipUA.SessionStopVideo(call.Did));
                    SipUA.SessionRejectVideo(call.Did, 1);
                }

                if (result == ReinviteResult.Successful)
                {
                    // Notify only if we know that the reinvite was successful
                    call.IsVideo = enableVideo;
                    AmsipVideo.Show(call.IsVideo);
                }
                else if (result == ReinviteResult.RetryLater)
                {
                    QueueReinvite(new Reinvite() { Action = ReinviteAction.Video, DesiredState = enableVideo, CallId = id, LastFailedAttemptTime = DateTime.Now });
                }
            }
        }

        #region defaultcalltype

        public enum ReinviteAction
        {
            Video,
            Hold
        }

        /// <summary>
        /// FromAmsipCode produces only Unknown, Successful and RetryLater.
        /// </summary>
        public enum ReinviteResult
        {
            Unknown,            // Pretty much any kind of failure
            NotNeeded,          // Not used
            Successful,         // Reinvite accepted by the PBX
            RetryLater,         // PBX is busy with other reinvite - you should restry in a bit
            NotReady,           // Pretty much application logic failure - we're not ready to send Reinvite
            NoSuchCall          // Used when the call does not exist (anymore)
        }

        #endregion

        #region recording

        /// <summary>
        /// Call-Recording: Start recording
        /// </summary>
        public static bool RecordingStart(int id, string filePath)
        {
            // Returns false without recording when no call has this Cid.
            Call call = _callList.Find(c => (c.Cid == id));
            if (call == null)
                return false;
            // Any recording on any call, this one included, is stopped first, so only one
            // recording runs at a time.
            stopRecordingAllCalls(filePath, false);
            call.IsRec = true;
            string recordingFileName = string.Empty;
            bool success = AmsipSound.RecordingStart(call.Did, filePath, out recordingFileName);
            // The name given by AmsipSound is stored so that RecordingStop and
            // stopRecordingAllCalls can find the file later.
            call.RecordingFullFileName = recordingFileName;
            return success;
        }

        /// <summary>
        /// Call-Recording: Stop recording.
        /// </summary>
        public static bool RecordingStop(int id, bool delete)
        {
            Call call = _callList.Find(c => (c.Cid == id));
            if (call == null) return false;
            call.IsRec = false;
            // The stored file name is passed back and then cleared, so a second stop passes an
            // empty name.
            bool success = AmsipSound.RecordingStop(call.UUID, call.Did, call.RemotePart, delete, call.RecordingFullFileName);
            call.RecordingFullFileName = string.Empty;
            return success;
        }

        #endregion

        #region call initiating

        /// <summary>
        /// Start a new call.
        /// </summary>
        public static Call InitiateCall(bool video, string addressToDial)
        {
            if (DefaultCallType == DefaultCallType.VIDEO) video = true;

            // Addresses containing "pickup" are dialed as they are; all others are first qualified
            // into an invite URI.
            bool resolved = addressToDial.Contains("pickup");

            // The call is refused when not registered or when the connected count has reached
            // MaxAudioCalls. With MaxAudioCalls 2 and two connected calls, null is returned.
            if (!AmsipPhone.IsRegistered || GetConnectedCallsCount() >= AmsipPhone.MaxAudioCalls) return null;

            string remotePart = resolved ? addressToDial : AmsipPhone.GetQualifiedNumber(addressToDial).InviteUri;
            if (DefaultCallType == DefaultCallType.CTI)
            {
                AmsipCTI.CallNew(AmsipPhone.GetQualifiedNumber(addressToDial).NotifyUri);
                return null;
            }
            // Dialing a remote that is already in the list returns null instead of placing a
            // second call to it.
            foreach (Call c in _callList)
                if (c.RemotePart.InviteUri == remotePart) return null;

            // Call sounds are started only for the first connected call; calls that are only
            // alerting do not count.
            if (GetConnectedCallsCount() == 0) AmsipSound.StartCalls();

            AmsipSound.SetCallLevelVolume();
            AmsipHid.CallStarted();
            AmsipPhone.IsVideoOn(video);

            int cid = -1;
            if (video)
            {
                cid = SipUA.SessionStartWithVideo(AmsipPhone.Main_SipIdentity.FullUri, remotePart, AmsipPhone.Main_Proxy, AmsipPhone.Main_OutboundProxy);
                AmsipVideo.Show(video);
            }
            else
            {
                // A comma in the qualified address starts a DTMF suffix. addressToDial is split at
                // its first comma, for example "123,45": "123" is qualified and dialed, and ",45"
                // is kept for repeatNumberDtmfDialing, which waits 1 s and then sends 4 and 5.
                bool repeatNumber = false;
                string numberToCall = remotePart;
                _repeatDtmfNumber = string.Empty;
                if (numberToCall.Contains(","))
                {
                    int index = addressToDial.IndexOf(",");
                    if (index >= 0)
                    {
                        numberToCall = AmsipPhone.GetQualifiedNumber(addressToDial.Substring(0, index)).InviteUri;
                        _repeatDtmfNumber = addressToDial.Substring(index, addressToDial.Length - index);
                        repeatNumber = true;
                    }
                }
                cid = SipUA.SessionStart(AmsipPhone.Main_SipIdentity.FullUri, numberToCall, AmsipPhone.Main_Proxy, AmsipPhone.Main_OutboundProxy);
                // Only one DTMF sequence runs at a time. The flag is cleared by the dialing thread
                // when it finishes, and while it is set, later suffixes are not sent.
                if (repeatNumber && !_isRepeatDialingUsed && !string.IsNullOrEmpty(_repeatDtmfNumber))
                {
                    _isRepeatDialingUsed = true;
                    _repeatCid = cid;
                    (new Thread(repeatNumberDtmfDialing)).Start();
                }
            }
            // A negative ID means the SIP stack did not start the session; with no connected call,
            // the call sounds and headset state started above are ended again.
            if (cid < 0)
            {
                if (GetConnectedCallsCount() == 0)
                {
                    AmsipHid.CallEnded();
                    AmsipSound.EndCalls();
                }
                return null;
            }
            // Tid and Did start as -1. WrapperInstance_OnCallAnswered fills in Did later.
            Call call = new Call(cid, -1, -1, remotePart, "", video, Call_Direction.OUTGOING);
            if (DefaultCallType == DefaultCallType.CTI)
                call.IsCTI = true;
            _callList.Add(call);
            if (OnCallOpenCalls != null)
                OnCallOpenCalls(_callList.Count);

            // Every other connected call that is not yet on hold is put on hold, and listeners are
            // told the new call is not held.
            holdAllConnectedCalls(call, true);

            if (OnCallInfo != null)
                OnCallInfo(call.UUID, Call_Direction.OUTGOING, Call_State.STARTING, call.RemotePart.SipUriUser, call.RemotePart.DisplayName, call.LocalPart, call.IsMedia);

            return call;
        }

        #endregion

        /// <summary>
        /// Accepts the call giving some flexibility on which action to run
        /// </summary>
        public static bool Accept(bool video, int id, bool holdAllCalls)
        {
            Call call = _callList.Find(c => (c.Cid == id));
            if (call == null)
                return false;

            // The video choice is stored and shown before answering, so the answer below uses the
            // matching SIP call.
            call.IsVideo = video;
            AmsipVideo.Show(video);

            // Taken out of the pending incoming list before answering, so AcceptLatestIncomingCall
            // cannot pick this call again.
            removeIncommingCall(id);
            holdAllConnectedCalls(call, true);

            AmsipSound.SetCallLevelVolume();
            AmsipHid.CallStarted();
            if (!video)
            {
                SipUA.SessionRejectVideo(call.Did, 1);
                SipUA.SessionAnswer(call.Tid, call.Did, SipUA.SIP_CODE_OK, 1);
            }
            else
            {
                SipUA.SessionRejectVideo(call.Did, 0);
                SipUA.SessionAnswerWithVideo(call.Tid, call.Did, SipUA.SIP_CODE_OK, 1, 1);
            }
            // The state is set to CONNECTED locally without waiting for the ACK, so
            // GetConnectedCallsCount includes this call at once.
            call.State = Call_State.CONNECTED;

            return true;
        }

        /// <summary>
        /// Transfers call to the specified extension.
        /// </summary>
        public static bool Forward(int id, string url, bool holdBeforeTransfer)
        {
            // How the call is handed on depends on its state. An unanswered call is redirected
            // through its tid and did after the ringer is stopped, while a connected call is
            // transferred through its dialog, optionally after a hold. Any other state returns
            // false, although a running recording has already been stopped by then.
            Call call = _callList.Find(c => (c.Cid == id));
            if (call == null)
                return false;

            string remotePart = AmsipPhone.GetQualifiedNumber(url).InviteUri;

            if (call.IsRec) RecordingStop(call.Cid, false);

            switch (call.State)
            {
                case Call_State.ALERTING:
                case Call_State.RINGING:
                    AmsipSound.UpdateRinger(Call_State.DISCONNECTED, Call_Direction.INCOMING, false);
                    return AmsipPhone.Redirect(call.Tid, call.Did, remotePart);
                case Call_State.CONNECTED:
                    if (holdBeforeTransfer)
                        hold(call.Cid, true);
                    return AmsipPhone.Forward(call.Did, remotePart);
            }
            return false;
        }

        /// <summary>
        /// Same as the id overload, but it acts on _callList[0], the oldest call still in the list.
        /// </summary>
        public static bool Forward(string url, bool holdBeforeTransfer)
        {
            if (_callList.Count == 0)
                return false;

            Call call = _callList[0];

            if (call == null)
                return false;

            string remotePart = AmsipPhone.GetQualifiedNumber(url).InviteUri;

            if (call.IsRec) RecordingStop(call.Cid, false);

            switch (call.State)
            {
                case Call_State.ALERTING:
                case Call_State.RINGING:
                    AmsipSound.UpdateRinger(Call_State.DISCONNECTED, Call_Direction.INCOMING, false);
                    return AmsipPhone.Redirect(call.Tid, call.Did, remotePart);
                case Call_State.CONNECTED:
                    if (holdBeforeTransfer)
                        hold(call.Cid, true);
                    return AmsipPhone.Forward(call.Did, remotePart);
            }
            return false;
        }

        /// <summary>
        /// Transfer a call after consultation call.
        /// </summary>
        public static bool Refered(int sourceId, int destId)
        {
            // Both calls must be listed. Recording on the source call is stopped before the
            // destination call is looked up, so a false return can still have ended that
            // recording.
            Call sourceCall = _callList.Find(c => (c.Cid == sourceId));
            if (sourceCall == null)
                return false;
            if (sourceCall.IsRec) RecordingStop(sourceCall.Cid, false);

            Call destinationCall = _callList.Find(c => (c.Cid == destId));
            if (destinationCall == null)
                return false;
            if (destinationCall.IsRec) RecordingStop(destinationCall.Cid, false);

            // The source call is referred to the destination call by their dialog IDs.
            return AmsipPhone.Refer(sourceCall.Did, destinationCall.Did);
        }


        /// <summary>
        /// Sends the call to the voicemail address whatever its state. It returns false when no
        /// voicemail address is set or the call is unknown.
        /// </summary>
        public static bool ReferedToVoice(int cid)
        {
            if (string.IsNullOrEmpty(AmsipPhone.Voicemail)) return false;

            Call call = _callList.Find(c => (c.Cid == cid));
            if (call == null)
                return false;

            if (call.IsRec) RecordingStop(call.Cid, false);

            return (AmsipPhone.Forward(call.Did, AmsipPhone.Voicemail));
        }

        public static bool Hangup(int id)
        {
            Call call = _callList.Find(c => (c.Cid == id));
            if (call == null)
                return false;

            if (call.IsRec) RecordingStop(call.Cid, false);

            // When no other connected call is left, headset and call sounds are ended before the
            // session stops.
            if (GetConnectedCallsCount() <= (call.State == Call_State.CONNECTED ? 1 : 0))
            {
                AmsipHid.CallEnded();
                AmsipSound.EndCalls();
            }

            // Reject incoming call
            if (call.State == Call_State.ALERTING)
                SipUA.SessionAnswer(call.Tid, call.Did, AmsipPhone.PBXCodeInt("RejectCode"), 0);
            else
                SipUA.SessionStop(call.Cid, call.Did, SipUA.SIP_CODE_OK);

            // OnCallInfo is raised before removeCall, and removeCall sets the state to
            // DISCONNECTED.
            if (OnCallInfo != null)
                OnCallInfo(call.UUID, call.Direction, Call_State.DISCONNECTED, call.RemotePart.SipUriUser, call.RemotePart.DisplayName, call.LocalPart, call.IsMedia);
            removeCall(call.Cid);
            ChangeState(call.Cid, call.UUID, call.LocalPart, call.IsVideo, call.Direction, Call_State.DISCONNECTED, Call_FailureReason.NONE);
            return true;
        }

        /// <summary>
        /// Calls are checked in list order. Held calls are skipped, and the first connected or
        /// alerting call that is not held is hung up. It returns false when there is none.
        /// </summary>
        public static bool HangupFirstConnectedCall()
        {
            foreach (Call call in _callList)
            {
                if (call.State == Call_State.CONNECTED || call.State == Call_State.ALERTING)
                {
                    if (!call.IsHold)
                        return Hangup(call.Cid);
                }
            }

            return false;
        }

        /// <summary>
        /// Stop sound capture.
        /// </summary>
        public static void Mute(int cid, bool sendHid = true)
        {
            Call call = _callList.Find(c => (c.Cid == cid));
            if (call == null)
                return;
            // Audio is muted through the dialog ID. sendHid lets callers that were triggered by
            // the headset avoid reporting the mute back to it.
            AmsipSound.Mute(call.Did);
            call.IsMute = true;

            if (sendHid)
                AmsipHid.CallMute(true);
        }

        /// <summary>
        /// Restart sound capture.
        /// </summary>
        public static void Unmute(int cid, bool sendHid = true)
        {
            Call call = _callList.Find(c => (c.Cid == cid));
            if (call == null)
                return;
            AmsipSound.UnMute(call.Did);
            call.IsMute = false;

            if (sendHid)
                AmsipHid.CallMute(false);
        }

        /// <summary>
        /// IsHold changes at once, while the reinvite is only queued. Unholding with
        /// cascadeOtherCalls puts the other connected calls on hold, so only this call is active.
        /// </summary>
        public static bool Hold(int id, bool value, bool cascadeOtherCalls)
        {
            Call call = _callList.Find(c => (c.Cid == id));
            if (call == null)
                return false;
            call.IsHold = value;

            hold(call.Cid, value);

            if (cascadeOtherCalls && !value)
                holdAllConnectedCalls(call, true);

            return true;
        }

        /// <summary>
        /// Hold or unhold the given call.
        /// </summary>
        public static bool Hold(int id, bool value, bool cascadeOtherCalls, int inVolume, int outVolume)
        {
            Call call = _callList.Find(c => (c.Cid == id));
            if (call == null)
                return false;
            call.IsHold = value;
            // The volumes are applied only when resuming, before the unhold is queued.
            if (!value)
            {
                AmsipSound.ChangeCallVolumeRecording(inVolume);
                AmsipSound.ChangeCallVolumePlayback(outVolume);
            }

            hold(call.Cid, value);

            // OnCallHold is raised here only when holdAllConnectedCalls is not called, because
            // that method reports this call as not held itself.
            if (cascadeOtherCalls && !value)
                holdAllConnectedCalls(call, true);
            else if (OnCallHold != null)
                OnCallHold(call, value);
            return true;
        }

        /// <summary>
        /// Acts on _callList[0]. Resuming that call always puts the other connected calls on hold,
        /// and no OnCallHold is raised when it goes on hold.
        /// </summary>
        public static bool HoldFirst(bool value)
        {
            if (_callList.Count == 0)
                return false;

            Call call = _callList[0];

            if (call == null)
                return false;

            call.IsHold = value;

            hold(call.Cid, value);

            if (!value)
                holdAllConnectedCalls(call, true);

            return true;
        }

        public static bool HoldAllInConference(bool value)
        {
            holdAllConnectedCallsInConference(value);
            return true;
        }

        /// <summary>
        /// Add to conference call (not flatrate conferences).
        /// </summary>
        public static bool Conference(int id)
        {
            // The chosen call is marked for the conference. Every connected call on hold is then
            // taken off hold and marked as well.
            Call call = _callList.Find(c => (c.Cid == id));
            if (call == null)
                return false;
            call.IsConf = true;
            enterAllConnectedCallsInConference();
            return true;
        }

        /// <summary>
        /// removeIncommingCall(-1) returns the first alerting entry in _incCalls, which is the
        /// earliest one added. That call is then accepted as audio, with the other calls put on
        /// hold.
        /// </summary>
        public static bool AcceptLatestIncomingCall(bool isInRingingStateOnly = false)
        {
            if (isInRingingStateOnly && _incCalls.Count == 0)
                return false;

            if (_incCalls.Count == 0)
                return false;

            // Entries whose calls have since disconnected are skipped, because removeCall sets
            // their state to DISCONNECTED.
            Call call = removeIncommingCall(-1);
            if (call == null)
                return false;

            return (Accept(false, call.Cid, true));
        }

        /// <summary>
        /// Only relays the notes to listeners, and always returns true.
        /// </summary>
        public static bool NotesAdd(Guid uuid, string subject, string message)
        {
            if (OnCallNotesAdd != null)
                OnCallNotesAdd(uuid, subject, message);
            return true;
        }

        /// <summary>
        /// Counts only CONNECTED calls. This count decides the call limit and whether call sounds
        /// start or end.
        /// </summary>
        public static int GetConnectedCallsCount()
        {
            return _callList.FindAll(c => (c.State == Call_State.CONNECTED)).Count;
        }

        public static int GetConferencedCallsCount()
        {
            return _callList.FindAll(c => (c.IsConf == true)).Count;
        }

        public static int GetAllCallsCount()
        {
            return _callList.Count;
        }

        public static int GetRingingCallsCount()
        {
            return _callList.FindAll(c => (c.State == Call_State.RINGING)).Count;
        }

        /// <summary>
        /// Shared between InitiateCall, which sets these, and the dialing thread, which reads them.
        /// </summary>
        private static bool _isRepeatDialingUsed = false;
        private static string _repeatDtmfNumber = string.Empty;
        private static int _repeatCid = -1;
        /// <summary>
        /// A comma pauses 1 s and a dollar sign hangs up the call. Any other character is sent as
        /// DTMF, followed by a 200 ms pause.
        /// </summary>
        private static void repeatNumberDtmfDialing()
        {
            foreach (char c in _repeatDtmfNumber.ToCharArray())
            {
                if (c.ToString() == ",")
                {
                    Thread.Sleep(1000);
                }
                else if (c.ToString() == "$")
                {
                    Hangup(_repeatCid);
                }
                else
                {
                    SendDtmf(_repeatCid, c);
                    Thread.Sleep(200);
                }
            }
            _isRepeatDialingUsed = false;
        }

        /// <summary>
        /// Only queues the request; holdImpl runs it later on the worker thread.
        /// </summary>
        private static void hold(int cid, bool value)
        {
            QueueReinvite(new Reinvite() { Action = ReinviteAction.Hold, DesiredState = value, CallId = cid, LastFailedAttemptTime = DateTime.Now });
        }

        private static void holdImpl(int cid, bool value)
        {
            string filename = String.Empty;
            // Music on hold is used only when the file exists; otherwise an empty name is passed.
            if (System.IO.File.Exists(AmsipSound.MusicOnHoldFilePath))
                filename = AmsipSound.MusicOnHoldFilePath;

            Call call = _callList.FirstOrDefault(c => (c.Cid == cid));
            if (call == null)
                return;

            // A failed hold is queued again with a new timestamp. It is retried on later passes
            // until it succeeds or the call is no longer in the list.
            if (!AmsipPhone.Hold(value, cid, filename))
            {
                QueueReinvite(new Reinvite() { Action = ReinviteAction.Hold, DesiredState = value, CallId = cid, LastFailedAttemptTime = DateTime.Now });
            }
        }

        private static bool hangup(int id)
        {
            Call call = _callList.Find(c => (c.Cid == id));
            if (call == null)
                return false;

            Hangup(call.Cid);

            return true;
        }

        /// <summary>
        /// An id of -1 takes the first alerting entry; any other id matches on Cid. Each branch
        /// returns right after Remove, because going on with the foreach over the changed ArrayList
        /// would throw.
        /// </summary>
        private static Call removeIncommingCall(int id)
        {
            if (_incCalls.Count == 0)
                return null;
            foreach (Call call in _incCalls)
            {
                if (id == -1 && call.State == Call_State.ALERTING)
                {
                    _incCalls.Remove(call);
                    return call;
                }
                else if (call.Cid == id)
                {
                    _incCalls.Remove(call);
                    return call;
                }
            }
            return null;
        }

        /// <summary>
        /// The state is set to DISCONNECTED before removal, so code still holding this Call object
        /// sees it as ended. The headset is told the calls have ended once the list is empty.
        /// </summary>
        private static bool removeCall(int id)
        {
            Call call = _callList.Find(c => (c.Cid == id));
            if (call == null)
                return false;
            call.State = Call_State.DISCONNECTED;
            if (!_callList.Contains(call))
                return false;

            bool removed = _callList.Remove(call);

            if (OnCallOpenCalls != null)
                OnCallOpenCalls(_callList.Count);

            if (_callList.Count == 0)
            {
                AmsipHid.CallEnded();
            }
            return removed;
        }

        /// <summary>
        /// Unlike RecordingStop, the stored file name is joined to filePath here before it is
        /// passed to AmsipSound.
        /// </summary>
        internal static void stopRecordingAllCalls(string filePath, bool delete)
        {
            foreach (Call call in _callList)
            {
                if (call.IsRec)
                {
                    AmsipSound.RecordingStop(call.UUID, call.Did, call.RemotePart, delete, System.IO.Path.Combine(filePath, call.RecordingFullFileName));
                    call.IsRec = false;
                    call.RecordingFullFileName = string.Empty;
                }
            }
        }

        /// <summary>
        /// Only connected calls that are on hold change. Each one is taken off hold and marked as
        /// part of the conference.
        /// </summary>
        private static bool enterAllConnectedCallsInConference()
        {
            foreach (Call call in _callList)
            {
                if (call.State == Call_State.CONNECTED && call.IsHold == true)
                {
                    call.IsHold = false;
                    hold(call.Cid, false);
                    call.IsConf = true;
                }
            }
            return true;
        }

        private static bool exitAllConnectedCallsFromConference()
        {
            foreach (Call call in _callList)
            {
                if (call.State == Call_State.CONNECTED && call.IsHold == false)
                {
                    call.IsHold = true;
                    hold(call.Cid, false);
                    call.IsConf = false;
                }
            }
            return true;
        }

        /// <summary>
        /// Puts every other connected call that is not on hold into the given hold state, comparing
        /// by UUID. It then reports exemptCall with the opposite value. A null exemptCall does
        /// nothing and raises no event.
        /// </summary>
        private static void holdAllConnectedCalls(Call exemptCall, bool value = true)
        {

            if (exemptCall == null)
                return;
            foreach (Call call in _callList)
            {
                if (call != null && call.UUID != exemptCall.UUID && call.IsHold == false && call.State == Call_State.CONNECTED)
                {
                    hold(call.Cid, value);
                    call.IsHold = value;
                    if (OnCallHold != null)
                        OnCallHold(call, value);
                }
            }
            if (OnCallHold != null)
                OnCallHold(exemptCall, !value);
        }

        /// <summary>
        /// Conference calls that are connected get the given hold state. When resuming, with value
        /// false, connected calls outside the conference are put on hold, so only the conference
        /// stays active.
        /// </summary>
        private static void holdAllConnectedCallsInConference(bool value = true)
        {
            foreach (Call call in _callList)
            {
                if (call != null)
                {
                    if (call.IsConf)
                    {
                        if (call.State == Call_State.CONNECTED)
                        {
                            hold(call.Cid, value);
                            call.IsHold = value;
                            if (OnCallHold != null)
                                OnCallHold(call, value);
                        }
                    }
                    else
                    {
                        if ((call.State == Call_State.CONNECTED) && !value)
                        {
                            hold(call.Cid, true);
                            call.IsHold = true;
                            if (OnCallHold != null)
                                OnCallHold(call, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts only calls with this one Cid, so the result is 0 or 1 unless the same Cid is
        /// listed twice.
        /// </summary>
        private static int getConnectedAlertingRingingCallsCount(int expectedCid)
        {
            return _callList.FindAll(c => (c.Cid == expectedCid && (c.State == Call_State.CONNECTED || c.State == Call_State.ALERTING || c.State == Call_State.RINGING))).Count;
        }

        private static Call getAlertingCall()
        {
            return _callList.Find(c => (c.State == Call_State.ALERTING));
        }

        /// <summary>
        /// The calls the headset hang-up button acts on: connected or ringing, and not on hold.
        /// </summary>
        private static List<Call> getCurrentCallHidSpez()
        {
            return _callList.FindAll(c => ((c.State == Call_State.CONNECTED || c.State == Call_State.RINGING) && !c.IsHold));
        }

        private static Call getCurrentCall()
        {
            return _callList.Find(c => (c.State == Call_State.CONNECTED));
        }

        private static int getConnectedCallsCount()
        {
            return _callList.FindAll(c => (c.State == Call_State.CONNECTED)).Count;
        }

        public static void SendDtmf(int id, char ch)
        {
            Call call = _callList.Find(c => (c.Cid == id));
            if (call == null) return;

            // The mode is stored as a string and compared with the enum's name. A match sends DTMF
            // through SessionSendDtmf; any other value uses the RTP variant.
            if (AmsipPhone.DTMFMode == Call_DTMF_Type.INBAND_RFC2833.ToString())
                SipUA.SessionSendDtmf(call.Did, ch);
            else
                SipUA.SessionSendRtpDtmf(call.Did, ch);

            TraceLog.WriteLineInfo("DTMF sendet char: " + ch);
        }

        /// <summary>
        /// Returns false only for -1 and -3. -3 is the same code that FromAmsipCode treats as
        /// RetryLater.
        /// </summary>
        public static bool VideoConnected(int did)
        {
            var bwstat = new am_bandwidth_stats();

            int ret = SipUA.SessionGetVideoBandwidth(did, ref bwstat);
            return (ret != -1) && (ret != -3);
        }
    }
}
