/*
 * Sends and receives text chats. T140 chats run over SIP sessions through SipUA, and every other
 * chat type is passed to a plug-in whose ID matches it. The shared _chatArray holds one ChatCore
 * per remote party. AmsipPhone events add, update and remove its entries, and SendMessage adds to
 * it. Two background threads started by Init work through a snapshot of that list. One polls each
 * chat for incoming text, raises OnChatMessage or OnChatResponse, and queues an echo. The other
 * empties each chat's MessageQueue onto its SIP dialog. Dispose stops both loops and unhooks the
 * events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Interfaces;
using PrireRex.Amsip;
using PrireRex.Interfaces;
using static PrireRex.Number.Spliter;

namespace PrireRex.Phone
{
    public static class AmsipChats
    {
        /// <summary>
        /// Milliseconds each loop sleeps between passes. While any chat exists, the receive loop
        /// skips this sleep and polls again at once.
        /// </summary>
        private const int POLLING_INTERVAL = 300;
        /// <summary>
        /// Init sets this to false and Dispose sets it to true. Both loops test it after each pass,
        /// and the send loop also tests it before each message.
        /// </summary>
        private static bool _endThread;
        /// <summary>
        /// Lookups use FindLast, so if two entries share a party URI, the one added most recently
        /// wins.
        /// </summary>
        private static List<ChatCore> _chatArray;
        private static List<IAmsipPlugIn> _corePlugInList;
        /// <summary>
        /// Holds T140 first, then each plug-in ID in load order.
        /// </summary>
        private static List<string> _chatTypeList;
        private const string CHAT_TYPE_T140 = "T140";

        public static event ChatCloseHandler OnChatClose;
        public static event ChatMessageHandler OnChatMessage;
        public static event ChatResponseHandler OnChatResponse;
        public static event ChatInfoHandler OnChatInfo;

        /// <summary>
        /// These delegates exist so plug-in calls run through BeginInvoke on the thread pool and do
        /// not block the caller.
        /// </summary>
        private delegate void CorePlugInInitHandler(IAmsipPlugIn corePlugIn);
        private delegate void CorePlugInDisposeHandler(IAmsipPlugIn corePlugIn);
        private delegate void CorePlugInSendMsgHandler(IAmsipPlugIn corePlugIn, string receiverId, string message);
        private delegate void CorePlugInCloseHandler(IAmsipPlugIn corePlugIn, string receiverId);

        /// <summary>
        /// Plug-ins are found once, from CorePlugIns\PrireRex.Core.*.dll beside the executable, each
        /// needing a type PrireRex.Core.PlugIn that implements IAmsipPlugIn. One exception ends the
        /// scan, so files after a faulty one are not loaded.
        /// </summary>
        static AmsipChats()
        {
            _chatArray = new List<ChatCore>();
            _corePlugInList = new List<IAmsipPlugIn>();
            _chatTypeList = new List<string>();
            _chatTypeList.Add(CHAT_TYPE_T140);

            try
            {
                if (Directory.Exists(Path.Combine(Application.StartupPath, "CorePlugIns")))
                {
                    var plugInFiles = Directory.GetFiles(Path.Combine(Application.StartupPath, "CorePlugIns"), "PrireRex.Core.*.dll");
                    foreach (var plugInFile in plugInFiles)
                    {
                        var plugin = Assembly.LoadFile(plugInFile);
                        if (plugin == null)
                            continue;

                        var plugInType = plugin.GetType("PrireRex.Core.PlugIn");
                        if (plugInType == null)
                            continue;

                        var corePlugIn = Activator.CreateInstance(plugInType) as IAmsipPlugIn;
                        if (corePlugIn == null)
                            continue;

                        _corePlugInList.Add(corePlugIn);
                        _chatTypeList.Add(corePlugIn.ID);
                    }
                }
            }
            catch (Exception e)
            {
                TraceLog.WriteLine(LogMessageType.Error, "AmsipChats.Init", Environment.StackTrace, e);
            }
        }

        /// <summary>
        /// Hooks the AmsipPhone chat events, starts plug-in initialisation and starts both loop
        /// threads. Calling it again adds a second set of handlers and threads.
        /// </summary>
        internal static void Init()
        {
            AmsipPhone.OnChatNew += AmsipWrapper_OnChatNew;
            AmsipPhone.OnChatClose += AmsipWrapper_OnChatClose;
            AmsipPhone.OnChatEstablished += AmsipPhone_OnChatEstablished;

            foreach (var item in _corePlugInList)
            {
                // Plug-in Init runs asynchronously, so this method returns before the plug-ins are
                // ready, in no fixed order.
                new CorePlugInInitHandler(corePlugInInit).BeginInvoke(item, null, null);
            }

            // The flag is reset before the threads start, so loops started after a Dispose keep
            // running.
            _endThread = false;
            ThreadUtils.StartBackgroundThread(receiveMsgLoop, t => { t.Name = "Chat_Receive_MsgLoop"; }, true);
            ThreadUtils.StartBackgroundThread(sendMsgLoop, t => { t.Name = "Chat_SendMsg_Loop"; }, true);
        }

        /// <summary>
        /// Loops stop after their current pass. Clearing the list drops any messages still queued,
        /// and plug-ins are disposed asynchronously.
        /// </summary>
        public static void Dispose()
        {
            _endThread = true;

            AmsipPhone.OnChatNew -= AmsipWrapper_OnChatNew;
            AmsipPhone.OnChatClose -= AmsipWrapper_OnChatClose;
            AmsipPhone.OnChatEstablished -= AmsipPhone_OnChatEstablished;

            if (_chatArray != null)
            {
                _chatArray.Clear();
            }

            foreach (var item in _corePlugInList)
            {
                new CorePlugInDisposeHandler(corePlugInDispose).BeginInvoke(item, null, null);
            }
        }

        public static List<string> GetChatTypes()
        {
            // This is the shared list itself, so any change a caller makes to it changes the list
            // this class uses.
            return _chatTypeList;
        }

        /// <summary>
        /// Only T140 receivers are qualified into an invite URI. Plug-in receivers pass through
        /// unchanged, matching the IDs that SendMessage returns for them.
        /// </summary>
        public static string ResolveURI(string imType, string receiver)
        {
            if (imType == CHAT_TYPE_T140)
            {
                return AmsipPhone.GetQualifiedNumber(receiver).InviteUri;
            }

            return receiver;
        }

        /// <summary>
        /// Returns false only when the phone is unregistered or inviteUri is empty. It returns true
        /// otherwise, even when no chat matches.
        /// </summary>
        public static bool Close(string imType, string inviteUri)
        {
            if (!AmsipPhone.IsRegistered || string.IsNullOrEmpty(inviteUri))
            {
                return false;
            }

            // Other types are closed by the plug-in with that ID.
            var corePlugIn = _corePlugInList.Find(p => p.ID == imType);
            if (corePlugIn != null)
            {
                new CorePlugInCloseHandler(corePlugInClose).BeginInvoke(corePlugIn, inviteUri, null, null);
                return true;
            }

            var chat = _chatArray.FindLast(cc => cc.InviteUri == inviteUri);
            if (chat == null)
            {
                return true;
            }

            // For T140, the SIP session is stopped with an OK code. The entry stays in the list
            // until the phone's close event removes it.
            if (imType == CHAT_TYPE_T140)
            {
                SipUA.SessionStop(chat.Cid, chat.Did, SipUA.SIP_CODE_OK);
            }

            return true;
        }

        /// <summary>
        /// Returns the receiver's invite URI for T140, the receiver for a type a plug-in sends, and
        /// otherwise an empty string.
        /// </summary>
        public static string SendMessage(string imType, string receiver, string message)
        {
            var receiverId = string.Empty;
            if (!string.IsNullOrEmpty(imType))
            {
                // The item is built before the type branch, so OnChatMessage reports the same Guid
                // that a T140 peer will send back in its response.
                var chatItem = new ChatItem(message);
                if (imType == CHAT_TYPE_T140)
                {
                    if (!AmsipPhone.IsRegistered || string.IsNullOrEmpty(receiver))
                    {
                        return receiverId;
                    }

                    ParsedAddress receiverAddress = AmsipPhone.GetQualifiedNumber(receiver);
                    receiverId = receiverAddress.InviteUri;

                    // A chat with no entry yet starts a text session and is stored with cid and
                    // did of -1. sendMsgLoop skips it until OnChatEstablished or OnChatNew sets a
                    // positive Did, so messages wait in its queue.
                    var chat = _chatArray.FindLast(cc => cc.OtherPart.InviteUri == receiverAddress.InviteUri);
                    if (chat == null)
                    {
                        // A negative result means the session did not start: nothing is queued, no
                        // event is raised and an empty ID is returned.
                        if (SipUA.SessionStartTextConversation(AmsipPhone.Main_SipIdentity.SipUri, receiverAddress.InviteUri, AmsipPhone.Main_Proxy, AmsipPhone.Main_OutboundProxy) < 0)
                        {
                            receiverId = string.Empty;
                            return receiverId;
                        }

                        chat = new ChatCore(receiverId, -1, -1, receiverAddress);
                        _chatArray.Add(chat);
                    }

                    // The message is only queued here; sendMsgLoop sends it on its next pass.
                    chat.MessageQueue.Enqueue(chatItem.Serialize());
                   
                }
                else
                {
                    // Other types are handed to the plug-in with that ID, which sends them.
                    var corePlugIn = _corePlugInList.Find(p => p.ID == imType);
                    if (corePlugIn != null)
                    {
                        receiverId = receiver;
                        new CorePlugInSendMsgHandler(corePlugInSendMsg).BeginInvoke(corePlugIn, receiver, message, null, null);
                    }
                }
                // The event is also raised, with an empty receiver ID, when imType matches neither
                // T140 nor any plug-in.
                if (OnChatMessage != null)
                {
                    OnChatMessage(receiverId, chatItem.Guid, message, true, imType);
                }
            }
            return receiverId;
        }

        /// <summary>
        /// Handles a new SIP text session from the phone, by either direction.
        /// </summary>
        private static void AmsipWrapper_OnChatNew(string otherPart, int cid, int did, Call_Direction direction)
        {
            var receiverAddress = AmsipPhone.GetQualifiedNumber(otherPart);

            var chat = _chatArray.FindLast(cc => cc.OtherPart.InviteUri == receiverAddress.InviteUri);
            if (chat == null)
            {
                chat = new ChatCore(receiverAddress.InviteUri, cid, did, receiverAddress);
                _chatArray.Add(chat);
            }
            else
            {
                // A chat begun here takes the new session, so its queued messages go out on it.
                chat.Cid = cid;
                chat.Did = did;
            }

            // The event reports the direction given by the phone and the CONNECTED state.
            if (OnChatInfo != null)
                OnChatInfo(chat.UUID, direction, Call_State.CONNECTED, receiverAddress.SipUriUser, receiverAddress.DisplayName, CHAT_TYPE_T140);
        }

        /// <summary>
        /// A chat not found here is built and added to the list, so it is polled and sent on.
        /// </summary>
        private static void AmsipPhone_OnChatEstablished(string otherPart, int cid, int did)
        {
            // Only Did is copied onto an existing entry. A chat made by SendMessage keeps a Cid of
            // -1, while its new positive Did lets queued messages go out.
            var receiverAddress = AmsipPhone.GetQualifiedNumber(otherPart);

            var chat = _chatArray.FindLast(cc => cc.OtherPart.InviteUri == receiverAddress.InviteUri);
            if (chat == null)
            {
                chat = new ChatCore(receiverAddress.InviteUri, cid, did, receiverAddress);
                _chatArray.Add(chat);
            }
            chat.Did = did;

            if (OnChatInfo != null)
                OnChatInfo(chat.UUID, Call_Direction.OUTGOING, Call_State.CONNECTED, receiverAddress.SipUriUser, receiverAddress.DisplayName, CHAT_TYPE_T140);
        }

        /// <summary>
        /// If the party has no entry, nothing is raised.
        /// </summary>
        private static void AmsipWrapper_OnChatClose(string id, int cid, bool isNotAvailable, Call_Direction direction, Call_FailureReason failureReason)
        {
            var receiverAddress = AmsipPhone.GetQualifiedNumber(id);

            // The qualified URI is compared, as when chats are added.
            var chat = _chatArray.FindLast(cc => cc.OtherPart.InviteUri == receiverAddress.InviteUri);
            if (chat == null)
            {
                return;
            }

            // IsNotAvailable is set before the entry is removed, so OnChatClose handlers can read
            // it on the closed chat.
            chat.IsNotAvailable = isNotAvailable;
            _chatArray.Remove(chat);
            if (OnChatClose != null)
                OnChatClose(chat, direction, failureReason, CHAT_TYPE_T140);
            if (OnChatInfo != null)
                OnChatInfo(chat.UUID, direction, Call_State.DISCONNECTED, receiverAddress.SipUriUser, receiverAddress.DisplayName, CHAT_TYPE_T140);
        }

        /// <summary>
        /// A trailing newline is appended, which getTextMessage strips on receipt. For example,
        /// "hi" becomes the bytes h, i and \n, with a block size of 3. An empty message is refused
        /// with false.
        /// </summary>
        private static bool sendTextMessage(int did, string message)
        {
            if (message.Length == 0)
                return false;

            var textBytes = Encoding.UTF8.GetBytes(message + "\n");
            // The array is pinned so the address passed to native code stays valid until
            // SessionSendText returns; Free then releases it.
            var textHandle = GCHandle.Alloc(textBytes, GCHandleType.Pinned);
            var t140 = new MST140Block(textBytes.Length, textHandle.AddrOfPinnedObject());
            int ret = SipUA.SessionSendText(did, ref t140);
            textHandle.Free();
            if (ret < 0)
                return false;
            return true;
        }

        /// <summary>
        /// Each pass reads at most one message per chat with a positive Did.
        /// </summary>
        private static void receiveMsgLoop()
        {
            do
            {
                try
                {
                    if (_chatArray.Count > 0)
                    {
                        // Iterating over a copy means entries added or removed by event handlers
                        // during the pass do not change what is being enumerated.
                        var chatList = _chatArray.ToArray();
                        foreach (var chat in chatList)
                        {
                            if (chat == null)
                                continue;
                            if (chat.Did <= 0)
                                continue;
                            var message = string.Empty;
                            var status = getTextMessage(chat.Did, out message);
                            if (status)
                            {
                                // Text that does not deserialise to a ChatItem is ignored.
                                var chatItem = new ChatItem().Deserialize(message) as ChatItem;
                                if (chatItem != null)
                                {
                                    // A new message is reported, then sent back with Response set
                                    // and the same Guid. The sender takes that echo as a response
                                    // and raises OnChatResponse without echoing it again, so each
                                    // message makes one round trip.
                                    if (!chatItem.Response)
                                    {
                                        if (OnChatMessage != null)
                                        {
                                            OnChatMessage(chat.OtherPart.InviteUri, chatItem.Guid, chatItem.Message, false, CHAT_TYPE_T140);
                                        }
                                        chatItem.Response = true;
                                        chat.MessageQueue.Enqueue(chatItem.Serialize());
                                    }
                                    else
                                    {
                                        if (OnChatResponse != null)
                                        {
                                            OnChatResponse(chat.InviteUri, chatItem.Guid, CHAT_TYPE_T140);
                                        }
                                    }
                                }
                            }
                        }
                        // The continue jumps to the loop condition, skipping the sleep below.
                        continue;
                    }
                }
                catch (Exception e) { e.Log("receiveMsgLoop"); }

                // After an exception is logged, the loop sleeps and carries on.
                Thread.Sleep(POLLING_INTERVAL);
            } while (!_endThread);
        }

        /// <summary>
        /// Empties each chat's queue fully in one pass. The send result is ignored, so a message
        /// whose send fails is not queued again.
        /// </summary>
        private static void sendMsgLoop()
        {
            do
            {
                try
                {
              
                    if (_chatArray.Count > 0)
                    {
                        var chatList = _chatArray.ToArray();
                        foreach (var chat in chatList)
                        {
                            if (chat.Did <= 0)
                                continue;
                            do
                            {
                                // Returning here lets Dispose stop a long drain between two
                                // messages.
                                if (_endThread)
                                    return;

                                if (chat.MessageQueue.Count == 0)
                                    break;

                                sendTextMessage(chat.Did, chat.MessageQueue.Dequeue());
                            } while (chat.MessageQueue.Count > 0);

                        }
            
                    }
                }
                catch { }

                // Reached after every pass, including one that ended in an ignored exception.
                Thread.Sleep(POLLING_INTERVAL);
            } while (!_endThread);
        }

        /// <summary>
        /// Returns false when unregistered, when the native call fails, or when the block is empty.
        /// One trailing newline is removed, so "hi\n" yields "hi".
        /// </summary>
        private static bool getTextMessage(int did, out string message)
        {
            message = string.Empty;

            if (!AmsipPhone.IsRegistered)
                return false;

            MST140Block t140 = new MST140Block();
            if (SipUA.SessionGetText(did, ref t140) < 0)
                return false;

            if (t140.Size <= 0)
                return false;

            message = SipUA.PtrToString(t140.Utf8String);
            if (message.EndsWith("\n"))
                message = message.Substring(0, message.Length - 1);

            return true;
        }

        /// <summary>
        /// These wrappers match the private delegates so each plug-in call can run through
        /// BeginInvoke.
        /// </summary>
        private static void corePlugInInit(IAmsipPlugIn corePlugIn)
        {
            corePlugIn.Init();
        }

        private static void corePlugInDispose(IAmsipPlugIn corePlugIn)
        {
            corePlugIn.Dispose();
        }

        private static void corePlugInSendMsg(IAmsipPlugIn corePlugIn, string receiverId, string message)
        {
            corePlugIn.SendMessage(receiverId, message);
        }

        private static void corePlugInClose(IAmsipPlugIn corePlugIn, string receiverId)
        {
            corePlugIn.Close(receiverId);
        }

    }
}
