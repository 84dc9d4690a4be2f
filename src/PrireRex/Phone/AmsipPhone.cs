/*
 * Drives a single process-wide SIP phone stack. Requests to init, register, unregister and
 * subscribe to events are queued as strings and drained by a background loop that the static
 * constructor starts, one command at a time. Each command runs as a thread-pool delegate whose
 * finally block reopens the queue. Init starts the SIP user agent and loads a PBX plug-in assembly
 * that supplies the IAmsipWrapper, and that wrapper's events are re-raised to the rest of the
 * program. Account changes are first staged in _tempAccountList; a later register command copies
 * them into _accountList and registers each one with the wrapper. Init has to succeed before
 * register, unregister or events commands take effect; until then the loop requeues them or drops
 * them.
 */
using Welsarex.DialPlan;
using Interfaces;
using PrireRex.Amsip;
using PrireRex.Number;
using PrireRex.PBX;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ParsedAddress = PrireRex.Number.Spliter.ParsedAddress;

namespace PrireRex.Phone
{
  /// <summary>
  /// All state lives in static fields, so the whole process shares one stack, one account list and
  /// one command queue.
  /// </summary>
  public static class AmsipPhone
  {
    public delegate void InitializedHandler(bool isInitialized);
    public delegate void ErrorHandler(System.Exception ex);
    public delegate void LiveStateHandler(Live_State state);
    public delegate void RegisterStateHandler(AccountInfo[] accountInfoList);
    public delegate void AccountStateChangedHandler(AccountInfo[] accountInfoList);
    public delegate void FeatureCodeChangedHandler(string accountId, FeatureCode featureCode);

    /// <summary>
    /// Dial plan used by GetQualifiedNumber. Init rebuilds it when it is null or when
    /// ProvisioningDialOutRulesXml differs from the last text it loaded.
    /// </summary>
    public static DialPlanManager NumberManager = null;
    /// <summary>
    /// Set before Init. It is loaded as XML on ESCIO and as JSON on ESCIOLight. On ESCV it only
    /// makes the dial plan read-only.
    /// </summary>
    public static string ProvisioningDialOutRulesXml = string.Empty;
    private static bool _isSubscriptionEnabled = true;
    private static bool isDisposed = false;
    /// <summary>
    /// Makes the media, call, chat, presence and file-transfer modules initialise once per stack
    /// life. begin_Dispose clears it, so the next SUCCESS registration initialises them again.
    /// </summary>
    private static bool _isModulesInitialized = false;

    private static string _settingsBasePath = string.Empty;
    private static string _amsipBasePath = string.Empty;
    /// <summary>
    /// Holds the commands "init", "register", "unregister" and "events". Any thread may enqueue,
    /// but only controlThread dequeues. Most enqueuers first check Contains and an in-progress
    /// flag, but ChangeAccountList and begin_ChangeMainAccount enqueue directly.
    /// </summary>
    private static System.Collections.Concurrent.ConcurrentQueue<string> _commandQueue = null;
    /// <summary>
    /// Accounts in use. begin_Register rebuilds it from the staged list, and the Rid values it sets
    /// there are how invoke_AccountStateChanged matches wrapper events to accounts.
    /// </summary>
    private static List<AccountInfo> _accountList = null;
    /// <summary>
    /// Staged accounts from ChangeAccountList. ChangeMainAccount edits their main flags, and they
    /// only take effect when the next register command runs.
    /// </summary>
    private static List<AccountInfo> _tempAccountList = null;
    /// <summary>
    /// The public Init, Register and Unregister methods set these flags when they queue a command.
    /// The command's worker clears them, or the control loop clears them when it drops an
    /// unregister command.
    /// </summary>
    private static volatile bool _isInitInProgress = false;
    private static volatile bool _isRegisterInProgress = false;
    private static volatile bool _isUnregisterInProgress = false;
    /// <summary>
    /// Only the ESCIO branch of Init updates this. On other platforms a non-empty
    /// ProvisioningDialOutRulesXml never equals it, so the dial plan is rebuilt on every Init.
    /// </summary>
    private static string _loadedProvisioningDialOutRulesXml = string.Empty;

    /// <summary>
    /// Created by loadPBX and null until a plug-in loads. Most forwarding methods return a default
    /// without it. The FeatureCode methods and PBXSetLineStatus call it directly and so need a
    /// loaded plug-in.
    /// </summary>
    private static IAmsipWrapper _wrapperInstance { get; set; }
    /// <summary>
    /// begin_Init sets this as soon as SipUA.Init succeeds. It is cleared when init fails or on a
    /// full dispose. The register, unregister and events commands wait on it.
    /// </summary>
    public static bool IsInitialized { get; set; }
    public static bool IsRegistered
    {
      get
      {
        if (_wrapperInstance == null)
          return false;

        return _wrapperInstance.IsRegistered;
      }
    }
    public static bool IsInitInProgress
    {
      get { return _isInitInProgress; }
    }
    /// <summary>
    /// Gate for controlThread: while it is true nothing is dequeued. The init, register and
    /// unregister workers set it and clear it in their finally blocks.
    /// </summary>
    public static bool IsCmdInProgress { get; set; }
    public static bool IsRegInProgress { get; set; }

    private static bool _isStartRequired { get; set; }
    public static string Pbx { get; set; }

    public static string Main_DisplayName { get; private set; }
    public static string Main_Proxy { get; private set; }
    public static string Main_OutboundProxy { get; private set; }
    public static ParsedAddress Main_SipIdentity { get; set; }
    #region SETTINGS
    public static string StunServer { get; set; }
    public static string Voicemail { get; set; }
    public static string DTMFMode { get; set; }

    public static bool CTISecure { get; set; }
    public static int CTIPort { get; set; }
    public static string CTIOwnerNumber { get; set; }
    public static string CTIUser { get; set; }
    public static string CTIPwd { get; set; }

    public static bool IsSCA
    {
      get
      {
        if (_wrapperInstance == null)
          return false;

        return _wrapperInstance.IsSharedCallApereance;
      }
    }

    public static string AcmeIP { get; set; }
    public static string AcmePort { get; set; }
    public static string AcmeUser { get; set; }
    public static string AcmePwd { get; set; }
    public static string AcmeProtocol { get; set; }
    public static string AcmeProxyIP { get; set; }
    public static string AcmeProxyPort { get; set; }
    public static string AcmeProxyUser { get; set; }
    public static string AcmeProxyPwd { get; set; }
    public static string Protocol { get; set; }
    /// <summary>
    /// When true, a connection failure or timeout on the main account flips Protocol between TCP
    /// and UDP and re-runs unregister, init and register.
    /// </summary>
    public static bool RegisterFailoverChangeProtocol { get; set; }
    public static int DebugLevel { get; set; }
    public static int Dscp { get; set; }
    public static int ListeningPort { get; set; }
    public static int PortFrom { get; set; }
    public static int MaxAudioCalls { get; set; }
    public static int DnsMode { get; set; }
    public static bool RejectSecondCall { get; set; }
    public static bool EnablePrack { get; set; }
    public static bool OnHoldByForward { get; set; }
    public static bool UdpKeepAlive { get; set; }
    public static bool SRTP { get; set; }
    public static bool HoldBeforeTransfer { get; set; }
    public static bool AllowForwardToVoice { get; set; }

    /// <summary>
    /// These two suffixes are read by the AccountInfo constructor when it builds Host and Domain,
    /// so set them before creating accounts. begin_Register also passes them to SipConvertion.Init.
    /// </summary>
    public static string RegistrarSuffix { get; set; }
    public static string DomainSuffix { get; set; }
    public static string ForwardFirstCallTo { get; set; }
    public static string ForwardSecondCallTo { get; set; }
    #endregion
    /// <summary>
    /// Runs before the first use of the class. It starts the control loop at once, so the loop is
    /// already polling before Init is called.
    /// </summary>
    static AmsipPhone()
    {
      _commandQueue = new System.Collections.Concurrent.ConcurrentQueue<string>();
      _accountList = new List<AccountInfo>();
      _tempAccountList = new List<AccountInfo>();

      // Lowercase default. The failover in invoke_AccountStateChanged compares with "TCP", so
      // "udp" is treated as not TCP and the first flip sets "TCP".
      Protocol = "udp";

      ForwardFirstCallTo = string.Empty;
      ForwardSecondCallTo = string.Empty;

      // controlThread loops until Dispose sets isDisposed.
      ThreadUtils.StartBackgroundThread(controlThread);
    }
    /// <summary>
    /// The flag is set first so that the control loop stops after its current sleep. The full
    /// dispose (reset false) then runs on the thread pool, so this method returns before the
    /// wrapper is torn down.
    /// </summary>
    public static void Dispose()
    {
      isDisposed = true;
      new disposeHandler(begin_Dispose).BeginInvoke(false, null, null);
    }
    /// <summary>
    /// The dial plan is rebuilt here on the caller's thread; the SIP stack itself is started later
    /// by begin_Init from the queue. It always returns true, and a failed init shows up only as
    /// IsInitialized staying false.
    /// </summary>
    public static bool Init(string settingsBasePath, string amsipBasePath)
    {
      _settingsBasePath = settingsBasePath;
      _amsipBasePath = amsipBasePath;
      _isSubscriptionEnabled = Properties.IsSubscriptionEnabled;

      if (NumberManager == null || _loadedProvisioningDialOutRulesXml != ProvisioningDialOutRulesXml)
      {
        NumberManager = new DialPlanManager(Path.Combine(_settingsBasePath, "DialOutRules.xml"), false);
        if (Properties.PlatformType == PlatformType.ESCIO)
        {
          if (!string.IsNullOrEmpty(ProvisioningDialOutRulesXml))
          {
            _loadedProvisioningDialOutRulesXml = ProvisioningDialOutRulesXml;
            NumberManager.LoadFromXml(ProvisioningDialOutRulesXml);
            NumberManager.IsReadOnly = true;
          }
        }
        else if (Properties.PlatformType == PlatformType.ESCIOLight)
        {
          if (!string.IsNullOrEmpty(ProvisioningDialOutRulesXml))
          {
            NumberManager.LoadJson(ProvisioningDialOutRulesXml);
          }
        }
        else if (Properties.PlatformType == PlatformType.ESCV)
        {
          if (!string.IsNullOrEmpty(ProvisioningDialOutRulesXml))
          {
            NumberManager.IsReadOnly = true;
          }
        }
      }

      // No second "init" is queued while one is waiting or running. begin_Init's finally block
      // clears _isInitInProgress.
      if (!_commandQueue.Contains("init") && !_isInitInProgress)
      {
        _isInitInProgress = true;
        TraceLog.WriteLineInfo("Add from Init()");
        _commandQueue.Enqueue("init");
      }
      return true;
    }
    /// <summary>
    /// Same dedupe as Init. While a queued register waits for init, _isRegisterInProgress stays
    /// true, so further calls are ignored until begin_Register finishes.
    /// </summary>
    public static void Register()
    {
      if (!_commandQueue.Contains("register") && !_isRegisterInProgress)
      {
        _isRegisterInProgress = true;
        TraceLog.WriteLineInfo("Add from Register()");
        _commandQueue.Enqueue("register");
      }
    }
    /// <summary>
    /// This has no in-progress flag. The control loop requeues "events" until the stack is
    /// initialised.
    /// </summary>
    public static void AskForEvents()
    {
      if (!_commandQueue.Contains("events"))
      {
        _commandQueue.Enqueue("events");
      }
    }
    public static void Unregister()
    {
      if (!_commandQueue.Contains("unregister") && !_isUnregisterInProgress)
      {
        _isUnregisterInProgress = true;
        TraceLog.WriteLineInfo("Add unregister from Unregister()");
        _commandQueue.Enqueue("unregister");
      }
    }
    /// <summary>
    /// Unregisters on the caller's thread without going through the queue. Unlike
    /// begin_UnregisterAll, it raises no UNREGISTER_REQUESTED state and does not clear
    /// _isUnregisterInProgress.
    /// </summary>
    public static void UnregisterNoneQueue()
    {
      if (_wrapperInstance == null)
        return;

      TraceLog.WriteLineInfo("Amsip Unregister...");

      foreach (var item in _accountList)
      {
        if (item.IsDisabled == false)
          _wrapperInstance.UnRegister(item.Rid);
      }
    }

    /// <summary>
    /// Stages the list and returns true when the caller should re-init and register. That happens
    /// when an enabled account has no equal in the active list (by AccountInfo.Equals), when one
    /// does match but the stack is not registered, or, inside the loop, when the new list is
    /// shorter than the active one. Example: two active accounts and one new account that is equal,
    /// enabled and registered gives no match reason, but 1 &lt; 2 gives true.
    /// </summary>
    public static bool ChangeAccountList(List<AccountInfo> accountList)
    {
      bool initReturn = false;

      foreach (AccountInfo newAccount in accountList)
      {
        if (newAccount.IsEnabled)
        {
          bool found = false;
          foreach (AccountInfo account in _accountList)
          {
            if (newAccount.Equals(account))
              found = true;
          }

          if (!found)
            initReturn = true; //new credentials or account
          else if (!IsRegistered)
            initReturn = true; //disconnected for some reason
        }

        if (accountList.Count < _accountList.Count)
          initReturn = true;//account deleted
      }
      // The caller's list object itself is kept, not copied. Later edits by the caller,
      // ChangeMainAccount and begin_Register all act on the same items.
      _tempAccountList = accountList;

      // An empty list leaves the loop without running and returns false. It still queues an
      // unregister of everything when the stack is registered.
      if (accountList.Count == 0 && IsRegistered)
      {
        //unregister all (account deleted)
        TraceLog.WriteLineInfo("Add unregister from ChangeAccountList()");
        _commandQueue.Enqueue("unregister");
      }

      return initReturn;
    }
    /// <summary>
    /// A new array, but its elements are the same AccountInfo objects whose state fields the
    /// registration handlers change.
    /// </summary>
    public static AccountInfo[] Accounts()
    {
      return _accountList.ToArray();
    }
    /// <summary>
    /// Runs on the thread pool; see begin_ChangeMainAccount.
    /// </summary>
    public static void ChangeMainAccount(string id)
    {
      new ChangeMainAccountHandler(begin_ChangeMainAccount).BeginInvoke(id, null, null);
    }
    public static void FeatureCodeChange(string accountId, FeatureCode featureCode)
    {
      _wrapperInstance.FeatureCodeChange(accountId, featureCode);
    }
    public static List<FeatureCode> FeatureCodeGet(string accountId)
    {
      return _wrapperInstance.FeatureCodeGet(accountId);
    }
    public static void FeatureCodeSendInit()
    {
      _wrapperInstance.FeatureCodeSendInit();
    }
    internal static bool PBXSetLineStatus(StateCode statusCode)
    {
      return _wrapperInstance.SetLineStatus(statusCode);
    }
    /// <summary>
    /// Returns default when there is no dial plan. Otherwise it applies the outgoing rules and
    /// converts the result with SipConvertion, which begin_Register initialises from the main
    /// account's domain and registrar.
    /// </summary>
    internal static ParsedAddress GetQualifiedNumber(string number)
    {
      var numberManager = AmsipPhone.NumberManager;
      if (numberManager == null)
        return default(ParsedAddress);
      return SipConvertion.Convert(numberManager.ConvertRules(number, DialPlanManager.Purpose.Out));
    }
    /// <summary>
    /// Returns -1 when there is no wrapper, when the code is null, or when its text is not an
    /// integer. For example "12" gives 12 and "abc" gives -1, so a real code of -1 cannot be told
    /// apart.
    /// </summary>
    internal static int PBXCodeInt(string key)
    {
      if (_wrapperInstance == null)
        return -1;

      object obj = _wrapperInstance.PBXCode(key);
      if (obj == null)
        return -1;

      int result = -1;
      if (Int32.TryParse(obj.ToString(), out result))
        return result;
      else
        return -1;
    }
    /// <summary>
    /// Returns false without a wrapper. The hold flag comes first here but second in the wrapper
    /// call.
    /// </summary>
    internal static bool Hold(bool value, int cid, string musicFilePath)
    {
      if (_wrapperInstance == null)
        return false;
      return _wrapperInstance.Hold(cid, value, musicFilePath);
    }
    internal static bool Redirect(int tid, int did, string url)
    {
      if (_wrapperInstance == null)
        return false;
      return _wrapperInstance.Redirect(tid, did, url);
    }
    internal static bool Refer(int sourceDid, int destDid)
    {
      if (_wrapperInstance == null)
        return false;
      return _wrapperInstance.Refer(sourceDid, destDid);
    }
    internal static bool Forward(int did, string url)
    {
      if (_wrapperInstance == null)
        return false;
      return _wrapperInstance.Forward(did, url);
    }
    /// <summary>
    /// Ignored while no plug-in is loaded.
    /// </summary>
    internal static void IsVideoOn(bool value)
    {
      if (_wrapperInstance != null)
        _wrapperInstance.IsVideoOn = value;
    }
    #region Events
    /// <summary>
    /// OnLiveStateChanged, OnRegistrarChanged and OnMainAccountChanged are raised on thread-pool
    /// threads through BeginInvoke. OnAccountStateChanged is raised on the thread handling the
    /// registration event.
    /// </summary>
    public static event LiveStateHandler OnLiveStateChanged;
    public static event ErrorHandler OnError;
    public static event RegistrarChangedHandler OnRegistrarChanged;
    public static event MainAccountChangedHandler OnMainAccountChanged;
    public static event AccountStateChangedHandler OnAccountStateChanged;
    public static event FeatureCodeChangedHandler OnFeatureCodeChanged;

    /// <summary>
    /// Raised on whatever thread the wrapper uses. Call invite, update, proceeding, ringing and
    /// re-invite replace localPart with an account display name first.
    /// </summary>
    internal static event PresenceStatusHandler OnPresenceStatusChange;
    internal static event AWCallUpdateHandler OnCallUpdate;
    internal static event AWCallAckHandler OnCallAck;
    internal static event AWCallCloseHandler OnCallClose;
    internal static event AWCallAnsweredHandler OnCallAnswered;
    internal static event AWCallProceedingHandler OnCallProceeding;
    internal static event AWCallRingingHandler OnCallRinging;
    internal static event AWCallInviteHandler OnCallInvite;
    internal static event AWCallReInviteHandler OnCallReInviteSDP;
    internal static event AWCallHoldHandler OnCallHold;
    internal static event AWCallGeneralHandler OnCallRemove;
    internal static event AWCallActiveHandler OnCallActive;
    internal static event EventHandler<RemotePartUpdateArgs> OnRemotePartUpdate;
    internal static event EventHandler<SipNotifyArgs> OnSipNotify;
    internal static event EventHandler<FailureArgs> OnFailure;

    internal static event AWVoicemailHandler OnVoiceMailReceived;

    internal static event AWChatNewHandler OnChatNew;
    internal static event AWChatEstablishedHandler OnChatEstablished;
    internal static event AWChatMsgHandler OnChatMsg;
    internal static event AWChatCloseHandler OnChatClose;

    internal static event AWFeaturesHandler OnFeaturesReceived;

    internal static event AWFileTransferHandler OnFileTransferNew;
    internal static event AWFileTransferHandler OnFileTransferClose;
    internal static event AWFileTransferStatusHandler OnFileTransferReceiveStart;
    internal static event AWFileTransferSendHandler OnFileTransferSendStart;
    internal static event AWFileTransferStatusHandler OnFileTransferCancel;
    #endregion

    #region Private Methods
    #region IAmsipWrapper Event Handler
    /// <summary>
    /// Hands the event to the thread pool so the wrapper's callback returns at once. begin_Init and
    /// begin_Dispose also call it with rid -1, and begin_UnregisterAll calls it with real rids.
    /// Each call is a separate work item, so handling order is not guaranteed.
    /// </summary>
    private static void WrapperInstance_OnRegister(int rid, Register_Status regType, string reason)
    {
      new RegisterHandler(begin_WrapperInstance_OnRegister).
       BeginInvoke(rid, regType, reason, null, null);
    }

    /// <summary>
    /// Translates registration states into live states. The first successful registration after
    /// an init initialises the media, call, chat, presence and file-transfer modules.
    /// </summary>
    private static void begin_WrapperInstance_OnRegister(int rid, Register_Status regType, string reason)
    {
      Console.WriteLine("Register State: " + rid + " " + regType.ToString() + " " + reason);
      switch (regType)
      {
        case Register_Status.RESET:
          invoke_LiveStateChanged(Live_State.RESET);
          break;
        case Register_Status.INITIALIZE_PHASE_I:
          invoke_LiveStateChanged(Live_State.REGISTER);
          break;
        case Register_Status.SUCCESS:
          // SUCCESS from any account, main or not, publishes REGISTERED and may start the modules.
          // No case here covers SUCCESS_FULL_VERSION.
          invoke_LiveStateChanged(Live_State.REGISTERED);
          #region Module Init
          if (_isModulesInitialized)
            break;
          _isModulesInitialized = true;
          // These start only after the first SUCCESS since the last dispose. They are queued after
          // the REGISTERED live state, so subscribers may see that state before the modules exist.
          AmsipSound.Init();
          AmsipVideo.Init();
          AmsipCalls.Init();
          AmsipChats.Init();
          AmsipPresence.Init();
          AmsipFileTransfer.Init();
          #endregion
          break;
        case Register_Status.UNREGISTER:
          invoke_LiveStateChanged(Live_State.UNREGISTERING);
          break;
        // These statuses publish no live state; they only reach the account update below.
        case Register_Status.UNAUTHORIZED:
          break;
        case Register_Status.UNREGISTERED:
          break;
        case Register_Status.DEACTIVATED:
          break;
        case Register_Status.TIMED_OUT:
          break;
        case Register_Status.FAILURE_LOGIN:
          break;
        case Register_Status.NOT_FOUND:
          break;
        case Register_Status.FAILURE_CONNECTION:
          break;
      }
      // Runs for every status, including those the switch does not name.
      invoke_AccountStateChanged(rid, regType, reason);
    }

    private static void WrapperInstance_OnPresenceChange(Presence_Status status, ParsedAddress parsedAddress)
    {
      if (OnPresenceStatusChange != null)
        OnPresenceStatusChange(parsedAddress, status);
    }
    private static void WrapperInstance_OnVoiceMail(bool available, int newCount, int totalCount)
    {
      // Voicemail events are dropped until begin_Register has set a voicemail number from the main
      // account.
      if ((Voicemail == null || Voicemail.Length == 0))
        return;

      if (OnVoiceMailReceived != null)
        OnVoiceMailReceived(available, newCount, totalCount);
    }
    private static void WrapperInstance_OnCallClose(int id, Call_FailureReason failureReason)
    {
      if (OnCallClose != null)
        OnCallClose(id, failureReason);
    }

    private static void WrapperInstance_OnCallUpdate(int oldId, int newId, int did, int tid, Call_Direction direction, string remotePart, string localPart)
    {
      // Turns a local SIP part into the matching account's display name, or leaves it unchanged;
      // see parseAccountDisplayName.
      localPart = parseAccountDisplayName(localPart);
      if (OnCallUpdate != null)
        OnCallUpdate(oldId, newId, did, tid, direction, remotePart, localPart);
    }
    private static void WrapperInstance_OnCallAck(int id, Call_State state, bool? isHold)
    {
      if (OnCallAck != null)
        OnCallAck(id, state, isHold);
    }

    private static void WrapperInstance_OnCallAnswered(int id, int did, Call_State state, bool? isHold)
    {
      if (OnCallAnswered != null)
        OnCallAnswered(id, did, state, isHold);
    }

    private static void WrapperInstance_OnCallProceeding(int id, Call_State state, string localPart)
    {
      localPart = parseAccountDisplayName(localPart);
      if (OnCallProceeding != null)
        OnCallProceeding(id, state, localPart);
    }

    private static void WrapperInstance_OnCallRinging(int id, Call_State state, bool isMedia, string localPart)
    {
      localPart = parseAccountDisplayName(localPart);
      if (OnCallRinging != null)
        OnCallRinging(id, state, isMedia, localPart);
    }

    private static void WrapperInstance_OnCallInvite(int cid, int did, int tid, string remotePart, string localPart, Call_State state, bool video)
    {
      localPart = parseAccountDisplayName(localPart);
      if (OnCallInvite != null)
        OnCallInvite(cid, did, tid, remotePart, localPart, state, video);
    }

    private static void WrapperInstance_OnCallReInviteSDP(int cid, int did, int tid, string otherPart, string localPart, Call_State state, bool video, bool? isHold)
    {
      localPart = parseAccountDisplayName(localPart);
      if (OnCallReInviteSDP != null)
        OnCallReInviteSDP(cid, did, tid, otherPart, localPart, state, video, isHold);
    }
    private static void WrapperInstance_OnCallHold(int cid, int did, bool value)
    {
      if (OnCallHold != null)
        OnCallHold(cid, did, value);
    }
    private static void _wrapperInstance_OnCallActive(int id)
    {
      if (OnCallActive != null)
        OnCallActive(id);
    }

    private static void _wrapperInstance_OnRemotePartUpdate(object sender, RemotePartUpdateArgs e)
    {
      // The ?. form reads the delegate once, so it is not re-read between the check and the call.
      OnRemotePartUpdate?.Invoke(sender, e);
    }

    private static void _wrapperInstance_OnSipNotify(object sender, SipNotifyArgs e)
    {
      OnSipNotify?.Invoke(sender, e);
    }

    private static void _wrapperInstance_OnFailure(object sender, FailureArgs e)
    {
      OnFailure?.Invoke(sender, e);
    }
    private static void wrapperInstance_OnFeaturesReceive(List<Feature_Item> items)
    {
      if (OnFeaturesReceived != null)
        OnFeaturesReceived(items);
    }
    private static void _wrapperInstance_OnChatNew(string from, int cid, int did, Call_Direction direction)
    {
      if (OnChatNew != null)
        OnChatNew(from, cid, did, direction);
    }
    private static void _wrapperInstance_OnChatEstablished(string from, int cid, int did)
    {
      if (OnChatEstablished != null)
        OnChatEstablished(from, cid, did);
    }
    private static void _wrapperInstance_OnChatClose(string id, int cid, bool isNotAvailable, Call_Direction direction, Call_FailureReason failureReason)
    {
      if (OnChatClose != null)
        OnChatClose(id, cid, isNotAvailable, direction, failureReason);
    }
    private static void _wrapperInstance_OnFileTransferNew(int id, string from, int did, int tid)
    {
      if (OnFileTransferNew != null)
        OnFileTransferNew(id, from, did, tid);
    }
    private static void _wrapperInstance_OnFileTransferClose(int id, string from, int did, int tid)
    {
      if (OnFileTransferClose != null)
        OnFileTransferClose(id, from, did, tid);
    }
    private static void _wrapperInstance_OnFileTransferCancel(int id)
    {
      if (OnFileTransferCancel != null)
        OnFileTransferCancel(id);
    }
    private static void _wrapperInstance_OnFileTransferReceiveStart(int id)
    {
      if (OnFileTransferReceiveStart != null)
        OnFileTransferReceiveStart(id);
    }
    private static void _wrapperInstance_OnFileTransferSendStart(int id, int did)
    {
      if (OnFileTransferSendStart != null)
        OnFileTransferSendStart(id, did);
    }
    #endregion
    #region Invoke Methods
    private static void _wrapperInstance_OnFeatureCodeChanged(string accountId, FeatureCode featureCode)
    {
      if (OnFeatureCodeChanged != null)
        OnFeatureCodeChanged(accountId, featureCode);
    }
    private static void invoke_RegistrarChanged(string registrar)
    {
      // Dispatched on the thread pool so begin_Register does not wait for subscribers.
      new RegistrarChangedHandler(begin_OnRegistrarChanged).BeginInvoke(registrar, null, null);
    }

    private static void begin_OnRegistrarChanged(string registrar)
    {
      if (OnRegistrarChanged != null)
        OnRegistrarChanged(registrar);
    }

    private static void invoke_MainAccountChanged(AccountInfo[] accountInfoList, string displayName, string number)
    {
      new MainAccountChangedHandler(begin_OnMainAccountChanged).BeginInvoke(accountInfoList, displayName, number, null, null);
    }

    private static void begin_OnMainAccountChanged(AccountInfo[] accountInfoList, string displayName, string number)
    {
      if (OnMainAccountChanged != null)
        OnMainAccountChanged(accountInfoList, displayName, number);
    }

    private static void invoke_LiveStateChanged(Live_State state)
    {
      // Each state becomes its own thread-pool item, so two quick changes, such as RESET and then
      // REGISTER, may reach subscribers in either order.
      new LiveStateHandler(begin_OnLiveStateChanged).BeginInvoke(state, null, null);
    }
    private static void begin_OnLiveStateChanged(Live_State state)
    {
      if (OnLiveStateChanged != null)
        OnLiveStateChanged(state);
    }

    /// <summary>
    /// rid -1 is used for stack-wide states and touches no account; the list is only re-published.
    /// Any other state marks the account as an error, except the registered ones, Unregistered and
    /// Deactivated.
    /// </summary>
    private static void invoke_AccountStateChanged(int rid, Register_Status regType, string reason)
    {
      bool retryRegister = false;
      if (rid >= 0)
      {
        var account = _accountList.Find(info => info.Rid == rid);
        if (account != null)
        {
          // Every status is recorded. IsError starts as true and is cleared only for UNREGISTERED,
          // DEACTIVATED, SUCCESS and SUCCESS_FULL_VERSION.
          account.RegisterState = regType;
          account.ErrorMessage = regType.ToString();
          account.IsError = true;
          account.Reason = reason;

          //CIS-2590
          if (regType == Register_Status.UNREGISTERED || regType == Register_Status.DEACTIVATED ||
              regType == Register_Status.SUCCESS || regType == Register_Status.SUCCESS_FULL_VERSION)
          {
            //no need for retry
            account.IsError = false;
          }
          else if (account.IsMainAccount && RegisterFailoverChangeProtocol)
          {
            //CIS-2560
            if (regType == Register_Status.FAILURE_CONNECTION || regType == Register_Status.TIMED_OUT)
            {
              // Failures alternate between retrying and reporting. The first failure sets
              // IsRetrying and flips the protocol; the next clears it and reports; the third
              // retries again. IsRetrying is not reset on success, and begin_Register reuses the
              // same objects, so the flag carries across the retry.
              if (!account.IsRetrying)
              {
                account.IsRetrying = true;
                retryRegister = true;
                // Exact-case comparison: "TCP" becomes "UDP", and any other value, including the
                // default "udp", becomes "TCP".
                if (Protocol == "TCP")
                {
                  TraceLog.WriteLineInfo("Connection failed using " + Protocol + ". Switching to UDP");
                  Protocol = "UDP";
                }
                else
                {
                  TraceLog.WriteLineInfo("Connection failed using " + Protocol + ". Switching to TCP");
                  Protocol = "TCP";
                }
              }
              else
              {
                retryRegister = false;
                account.IsRetrying = false;
              }
            }
          }
        }
      }


      // Queues unregister, init and register in that order. begin_Init then resets the running
      // stack and loadPBX restarts it with the new Protocol. In this branch the account list is
      // not re-published.
      if (retryRegister)
      {
        Unregister();
        AmsipPhone.Init(_settingsBasePath, _amsipBasePath);
        AmsipPhone.Register();
      }
      else
      {
        Console.WriteLine("invoke_AccountStateChanged: " + regType + " " + rid);
        // Subscribers get a snapshot array of the active list for every status that is not
        // retried.
        if (OnAccountStateChanged != null)
          OnAccountStateChanged(_accountList.ToArray());
      }
    }
    #endregion

    /// <summary>
    /// Loads the PBX plug-in from a "PBX" folder beside the amsip plugins folder, creates
    /// PrireRex.PBX.AmsipWrapper from it, wires all events, then starts the stack. Any failure is
    /// logged and returns false.
    /// </summary>
    private static bool loadPBX()
    {
      try
      {
        if (String.IsNullOrEmpty(Pbx))
          Pbx = String.Empty;

        // ".dll" is added only to a non-empty name. An empty Pbx makes the path the PBX folder
        // itself, which File.Exists rejects, so the fallback scan below picks the file.
        if (!Pbx.EndsWith(".dll") && !String.IsNullOrEmpty(Pbx))
          Pbx += ".dll";
        string basePath = string.Empty;
        if (Type.GetType("PrireRex.Phone.AmsipPhone") != null)
        {
          // The PBX folder sits beside the plug-in folder: "root\\amsip_x86\\plugins" becomes
          // "root\\", and the file is looked up in "root\\PBX".
          basePath = _amsipBasePath.Replace("amsip_x86\\plugins", "");
        }

        if (String.IsNullOrEmpty(basePath))
          return false;

        string file = Path.Combine(Path.Combine(basePath, "PBX"), Pbx);
        TraceLog.WriteLine(LogMessageType.Info, "Load PBX Files: " + file, MethodBase.GetCurrentMethod().Name);
        if (!File.Exists(file))
        {
          // The scan stops at PBX_Default.dll. Otherwise the last match in enumeration order is
          // kept, and Pbx takes the chosen name. With no match, file still does not exist and the
          // next check throws.
          foreach (string str in Directory.GetFiles(Path.Combine(basePath, "PBX"), "PBX_*.dll"))
          {
            FileInfo fi = new FileInfo(str);
            Pbx = fi.Name;
            file = fi.FullName;
            if (fi.Name.StartsWith("PBX_Default.dll"))
              break;
          }
        }
        Console.WriteLine("Load PBX: " + file);

        if (!File.Exists(file))
          throw new Exception("File '" + file + "' not exists !");

        System.Reflection.Assembly asmb = System.Reflection.Assembly.LoadFile(file);

        if (asmb == null)
          throw new Exception("C'ant load assembly file '" + file + "' !");

        // The type name is fixed, and the type must implement IAmsipWrapper, or the cast below
        // yields null and an exception follows.
        Type type = asmb.GetType("PrireRex.PBX.AmsipWrapper");
        if (type == null)
          throw new Exception("PrireRex.PBX.AmsipWrapper not available !");

        _wrapperInstance = Activator.CreateInstance(type) as IAmsipWrapper;

        if (_wrapperInstance == null)
          throw new Exception("C'ant create instance of PrireRex.PBX.AmsipWrapper !");

        // Each handler added here has a matching removal in begin_Dispose with the same static
        // method, so the removals take them off again; keep the two lists in step.
        _wrapperInstance.OnRegisterStatus += new AWRegisterHandler(WrapperInstance_OnRegister);
        _wrapperInstance.OnPresenceChange += new AWPresenceHandler(WrapperInstance_OnPresenceChange);
        _wrapperInstance.OnVoiceMail += new AWVoicemailHandler(WrapperInstance_OnVoiceMail);
        _wrapperInstance.OnCallUpdate += new AWCallUpdateHandler(WrapperInstance_OnCallUpdate);
        _wrapperInstance.OnCallAck += new AWCallAckHandler(WrapperInstance_OnCallAck);
        _wrapperInstance.OnCallClose += new AWCallCloseHandler(WrapperInstance_OnCallClose);
        _wrapperInstance.OnCallAnswered += new AWCallAnsweredHandler(WrapperInstance_OnCallAnswered);
        _wrapperInstance.OnCallProceeding += new AWCallProceedingHandler(WrapperInstance_OnCallProceeding);
        _wrapperInstance.OnCallRinging += new AWCallRingingHandler(WrapperInstance_OnCallRinging);
        _wrapperInstance.OnCallInvite += new AWCallInviteHandler(WrapperInstance_OnCallInvite);
        _wrapperInstance.OnCallReInviteSDP += new AWCallReInviteHandler(WrapperInstance_OnCallReInviteSDP);
        _wrapperInstance.OnCallHold += new AWCallHoldHandler(WrapperInstance_OnCallHold);
        _wrapperInstance.OnCallActive += new AWCallActiveHandler(_wrapperInstance_OnCallActive);
        _wrapperInstance.OnRemotePartUpdate += new EventHandler<RemotePartUpdateArgs>(_wrapperInstance_OnRemotePartUpdate);
        _wrapperInstance.OnSipNotify += new EventHandler<SipNotifyArgs>(_wrapperInstance_OnSipNotify);
        _wrapperInstance.OnFailure += new EventHandler<FailureArgs>(_wrapperInstance_OnFailure);
        _wrapperInstance.OnFeaturesReceive += new AWFeaturesHandler(wrapperInstance_OnFeaturesReceive);
        _wrapperInstance.OnChatNew += new AWChatNewHandler(_wrapperInstance_OnChatNew);
        _wrapperInstance.OnChatClose += new AWChatCloseHandler(_wrapperInstance_OnChatClose);
        _wrapperInstance.OnChatEstablished += new AWChatEstablishedHandler(_wrapperInstance_OnChatEstablished);
        _wrapperInstance.OnFileTransferNew += new AWFileTransferHandler(_wrapperInstance_OnFileTransferNew);
        _wrapperInstance.OnFileTransferCancel += new AWFileTransferStatusHandler(_wrapperInstance_OnFileTransferCancel);
        _wrapperInstance.OnFileTransferReceiveStart += new AWFileTransferStatusHandler(_wrapperInstance_OnFileTransferReceiveStart);
        _wrapperInstance.OnFileTransferSendStart += new AWFileTransferSendHandler(_wrapperInstance_OnFileTransferSendStart);
        _wrapperInstance.OnFeatureCodeChanged += new AWFeatureCodeChangeHandler(_wrapperInstance_OnFeatureCodeChanged);
        // Copied from the plug-in, replacing any value a caller set earlier.
        AllowForwardToVoice = _wrapperInstance.AllowForwardToVoice;
        _wrapperInstance.Init(DebugLevel, Properties.SipUserAgent);
        // Takes the settings properties as they are when the init command runs, so settings
        // changed later only apply after another init. This is also where a protocol flipped by
        // failover takes effect.
        _wrapperInstance.Start(UdpKeepAlive,
                                Protocol,
                                ListeningPort,
                                PortFrom,
                                Dscp,
                                StunServer,
                                EnablePrack,
                                SRTP,
                                DnsMode,
                                _isSubscriptionEnabled,
                                AcmeIP,
                                AcmePort,
                                AcmeProtocol,
                                AcmeProxyIP,
                                AcmeProxyPort,
                                AcmeProxyUser,
                                AcmeProxyPwd);

        return true;
      }
      catch (Exception exc)
      {
        // The exception is logged and false is returned, which makes begin_Init throw and stop the
        // SIP stack.
        TraceLog.WriteLine(LogMessageType.Warning, MethodBase.GetCurrentMethod().Name, Environment.StackTrace, exc);
      }
      return false;
    }
    /// <summary>
    /// changes the main/default account
    /// </summary>
    /// <param name="id">id of the account that will be default</param>
    private static void begin_ChangeMainAccount(string id)
    {
      // Works on the staged list. An unknown id changes nothing and queues nothing.
      AccountInfo account = _tempAccountList.Find(info => info.ID == id);
      if (account == null)
        return;

      foreach (AccountInfo acc in _tempAccountList)
      {
        if (acc.ID == account.ID)
          acc.IsMainAccount = true;
        else
          acc.IsMainAccount = false;
      }
      // Both commands are queued without the dedupe flags. begin_Register builds the active list
      // from the staged one, so the new main account takes effect when it runs.
      if (IsRegistered)
      {
        //unregister all
        TraceLog.WriteLineInfo("Add unregister from begin_ChangeMainAccount()");
        _commandQueue.Enqueue("unregister");
      }
      //register now
      TraceLog.WriteLineInfo("Add register from begin_ChangeMainAccount()");
      _commandQueue.Enqueue("register");
    }

    /// <summary>
    /// Runs one command only when none is in progress. IsCmdInProgress is cleared by the worker's
    /// finally block, so a worker that never finishes stalls the queue. The queue is a concurrent
    /// one, shared by the callers' threads and this thread.
    /// </summary>
    private static void controlThread()
    {
      do
      {
        // At most one command starts per 400 ms tick, and none while a worker holds
        // IsCmdInProgress.
        if (!IsCmdInProgress && _commandQueue.Count > 0)
        {
          TraceLog.WriteLineInfo("Queue is free to execute before [Queue count:" + _commandQueue.Count.ToString());
          // Only this thread dequeues, so after the Count check the dequeue gets an item.
          _commandQueue.TryDequeue(out string str);
          TraceLog.WriteLineInfo("Queue is free to execute after [Queue count:" + _commandQueue.Count.ToString());
          switch (str)
          {
            case "init":
              {
                // The gate is closed before the worker starts, so the next tick cannot start
                // another command.
                IsCmdInProgress = true;
                _isInitInProgress = true;
                TraceLog.WriteLineInfo("Exec init from init [Queue count:" + _commandQueue.Count.ToString());
                new initHandler(begin_Init).BeginInvoke(null, null);
              }
              break;
            case "register":
              {
                if (!IsInitialized)
                {
                  // A register before init moves itself to the back of the queue and adds an init
                  // ahead of it when none is waiting or running. Example: [register] becomes
                  // [init, register], the next tick runs init, and a later tick runs register. If
                  // init fails, this repeats and init is tried again.
                  if (!IsInitInProgress && !_commandQueue.Contains("init"))
                  {
                    TraceLog.WriteLineInfo("Add init from register [Queue count:" + _commandQueue.Count.ToString());
                    _commandQueue.Enqueue("init");
                  }
                  TraceLog.WriteLineInfo("Add reg from register [Queue count:" + _commandQueue.Count.ToString());
                  _commandQueue.Enqueue("register");

                  TraceLog.WriteLineInfo("[Queue count:" + _commandQueue.Count.ToString());
                }
                else
                {
                  IsCmdInProgress = true;
                  IsRegInProgress = true;
                  TraceLog.WriteLineInfo("Exec reg from reg [Queue count:" + _commandQueue.Count.ToString());
                  new registerHandler(begin_Register).BeginInvoke(null, null);
                }
              }
              break;
            case "unregister":
              {
                // Unregister is dropped, not requeued, when not initialised or registered; the
                // flag is cleared then, so a later Unregister() is queued again.
                if (IsInitialized && IsRegistered)
                {
                  IsCmdInProgress = true;
                  TraceLog.WriteLineInfo("Exec unreg from reg [Queue count:" + _commandQueue.Count.ToString());
                  new unregisterHandler(begin_UnregisterAllFromQueue).BeginInvoke(null, null);
                }
                else
                  _isUnregisterInProgress = false;
              }
              break;
            case "events":
              {
                // This does not close the gate, so the loop carries on while the subscription runs
                // on a task.
                if (IsInitialized)
                {
                  Task.Run(() => _wrapperInstance.SubscribeToEvents());
                }
                else
                {
                  _commandQueue.Enqueue("events");
                }
              }
              break;
          }
        }

        // Poll interval; a queued command may wait up to this long plus the time the running
        // command takes.
        Thread.Sleep(400);
      }
      while (!isDisposed);
    }
    /// <summary>
    /// Serialised by _thisLock. An already initialised stack is reset, not disposed. IsInitialized
    /// is set right after the SIP stack starts; a later plug-in or PBX failure clears it and stops
    /// the stack again, so the next init starts afresh.
    /// </summary>
    private static void begin_Init()
    {
      lock (_thisLock)
      {
        try
        {
          // Re-init resets the old wrapper and modules; loadPBX below then creates a new wrapper
          // instance and replaces the reference.
          if (IsInitialized)
            begin_Dispose(true);

          TraceLog.WriteLineInfo("Amsip Initialize...");

          if (string.IsNullOrEmpty(_amsipBasePath))
            throw new Exception("Plugin folder path is empty !");

          if (SipUA.Init(Properties.SipUserAgent, DebugLevel) < 0)
            throw new Exception("Cant init sip stack !");

          IsInitialized = true;
          if (SipUA.OptionLoadPlugins(_amsipBasePath) < 0)
            throw new Exception("Cant set amsip plugin folder !");

          // rid -1 publishes the REGISTER live state without touching any account.
          WrapperInstance_OnRegister(-1, Register_Status.INITIALIZE_PHASE_I, string.Empty);

          if (!loadPBX())
            throw new Exception("C'ant load pbx file!");
        }
        catch (Exception exc)
        {
          TraceLog.WriteLine(LogMessageType.Error, MethodBase.GetCurrentMethod().Name, Environment.StackTrace, exc);
          IsInitialized = false;
          // The SIP stack is stopped only when it reports itself started.
          if (SipUA.Initialized)
            SipUA.Quit();
        }
        finally
        {
          // Reopens the queue whatever happened, so queued register commands can run or requeue.
          IsCmdInProgress = false;
          _isInitInProgress = false;
        }
      }
    }
    /// <summary>
    /// Only begin_Init takes this lock. Register and dispose are not serialised by it.
    /// </summary>
    private static object _thisLock = new object();

    private static void begin_Register()
    {
      try
      {
        TraceLog.WriteLineInfo("Amsip Register...");

        if (_wrapperInstance == null)
          return;

        // Accounts that are still registered are unregistered inline first, using their old Rids,
        // before the list is rebuilt.
        if (_wrapperInstance.IsRegistered)
          begin_UnregisterAll();

        AmsipCTI.Secure = AmsipPhone.CTISecure;
        AmsipCTI.OwnerNumber = AmsipPhone.CTIOwnerNumber;
        AmsipCTI.Port = AmsipPhone.CTIPort;
        AmsipCTI.User = AmsipPhone.CTIUser;
        AmsipCTI.Password = AmsipPhone.CTIPwd;

        // The staged list replaces the active list; an empty one empties it. Disabled accounts are
        // skipped, only the first main flag is kept, and the first account becomes main if none
        // was marked.
        if (_tempAccountList.Count > 0)
        {
          _accountList.Clear();
          bool mainFound = false;
          foreach (var item in _tempAccountList)
          {
            if (!item.IsDisabled)
            {
              if (item.IsMainAccount)
              {
                if (mainFound)
                  item.IsMainAccount = false;
                mainFound = true;
              }
              _accountList.Add(item);
            }
          }

          if (!mainFound)  //CIS-2602
          {
            // If every staged account is disabled, the list is empty here; the index throws, the
            // catch logs it, and nothing is registered.
            _accountList[0].IsMainAccount = true;
          }

        }
        else
          _accountList.Clear();

        // Counts the accounts sent to the wrapper.
        int acc = 0;
        foreach (var item in _accountList)
        {
          //CIS-2645
          if (item.IsDisabled)
            continue;

          //CIS-2646
          if (string.IsNullOrEmpty(item.UserName) && string.IsNullOrEmpty(item.Password))
            continue;

          // At most nine accounts are registered: after the ninth, acc is 9 and the loop stops, so
          // later qualifying accounts are skipped.
          if (acc >= 9)      //CIS-2648
            break;

          // The main account sets the global identity, CTI host, voicemail number and number
          // conversion, and raises the registrar and main-account events before RegisterMain.
          // Other accounts use Register, which takes no domain or gateway.
          if (item.IsMainAccount)
          {
            AmsipCTI.Host = item.Gateway;
            Main_SipIdentity = item.SipIdentity;
            Main_DisplayName = item.DisplayName;
            Main_OutboundProxy = item.OutBoundProxy;
            Main_Proxy = item.Proxy;
            Voicemail = item.Voicemail;
            SipConvertion.Init(item.Domain, DomainSuffix, item.Registrar, RegistrarSuffix);
            invoke_RegistrarChanged(item.Host);
            invoke_MainAccountChanged(_accountList.ToArray(), item.DisplayName, item.Number);
            // The wrapper's Rid is how invoke_AccountStateChanged later finds this account.
            item.Rid = _wrapperInstance.RegisterMain(item.ID, item.SipIdentity, item.UserName, item.Password, item.Realm, item.Domain, item.Gateway, item.Proxy, item.OutBoundProxy, item.ReInterval, item.FeatureCodeList);
          }
          else
          {
            item.Rid = _wrapperInstance.Register(item.ID, item.SipIdentity, item.UserName, item.Password, item.Realm, item.Proxy, item.OutBoundProxy, item.ReInterval, item.FeatureCodeList);
          }
          acc++;
        }
      }
      catch (Exception exc)
      {
        TraceLog.WriteLine(LogMessageType.Error, "AmsipPhone.begin_Register", Environment.StackTrace, exc);
      }
      finally
      {
        // Cleared in all cases, including the early return when no wrapper is loaded.
        IsRegInProgress = false;
        IsCmdInProgress = false;
        _isRegisterInProgress = false;
      }
    }
    private static void begin_UnregisterAllFromQueue()
    {
      begin_UnregisterAll();
      // The gate is reopened here rather than in begin_UnregisterAll, because begin_Register and
      // begin_Dispose also call that method inline while their own gate state must stay as it is.
      IsCmdInProgress = false;
    }
    private static void begin_UnregisterAll()
    {
      try
      {
        if (_wrapperInstance == null)
          return;

        TraceLog.WriteLineInfo("Amsip Unregister...");

        foreach (var item in _accountList)
        {
          if (item.IsDisabled == false)
          {
            // This state goes through the async path, so the account may be marked after
            // UnRegister has already been sent.
            WrapperInstance_OnRegister(item.Rid, Register_Status.UNREGISTER_REQUESTED, string.Empty);
            _wrapperInstance.UnRegister(item.Rid);
          }
        }
      }
      catch (Exception exc)
      {
        TraceLog.WriteLine(LogMessageType.Error, MethodBase.GetCurrentMethod().Name, Environment.StackTrace, exc);
      }
      finally
      {
        // Cleared even on the inline calls from begin_Register and begin_Dispose.
        _isUnregisterInProgress = false;
      }
    }
    private static void begin_Dispose(bool reset)
    {
      TraceLog.WriteLineInfo("Amsip dispose...");

      // rid -1 publishes RESET; the modules are then disposed before the wrapper, and the cleared
      // flag lets the next SUCCESS initialise them again.
      WrapperInstance_OnRegister(-1, Register_Status.RESET, string.Empty);
      _isModulesInitialized = false;
      AmsipFileTransfer.Dispose();
      AmsipPresence.Dispose();
      AmsipCalls.Dispose();
      AmsipVideo.Dispose();
      AmsipSound.Dispose();
      AmsipHid.Disconnect();
      AmsipChats.Dispose();
      AmsipFileTransfer.Dispose();

      if (_wrapperInstance != null)
      {
        // The accounts are unregistered here and now: the wrapper is reset or disposed right
        // afterwards, and after Dispose the control loop runs no queued command.
        if (_wrapperInstance.IsRegistered)
          begin_UnregisterAll();

        _wrapperInstance.RemoveSubscriptions();
        // A reset keeps IsInitialized because begin_Init sets it again straight after. Only a full
        // dispose clears it and disposes the wrapper.
        if (reset)
          _wrapperInstance.Reset();
        else
        {
          IsInitialized = false;
          _wrapperInstance.Dispose();
        }
        // The handlers are removed after Reset or Dispose, so events the wrapper raises during
        // those calls still reach this class.
        _wrapperInstance.OnRegisterStatus -= new AWRegisterHandler(WrapperInstance_OnRegister);
        _wrapperInstance.OnPresenceChange -= new AWPresenceHandler(WrapperInstance_OnPresenceChange);
        _wrapperInstance.OnVoiceMail -= new AWVoicemailHandler(WrapperInstance_OnVoiceMail);
        _wrapperInstance.OnCallUpdate -= new AWCallUpdateHandler(WrapperInstance_OnCallUpdate);
        _wrapperInstance.OnCallAck -= new AWCallAckHandler(WrapperInstance_OnCallAck);
        _wrapperInstance.OnCallClose -= new AWCallCloseHandler(WrapperInstance_OnCallClose);
        _wrapperInstance.OnCallAnswered -= new AWCallAnsweredHandler(WrapperInstance_OnCallAnswered);
        _wrapperInstance.OnCallProceeding -= new AWCallProceedingHandler(WrapperInstance_OnCallProceeding);
        _wrapperInstance.OnCallRinging -= new AWCallRingingHandler(WrapperInstance_OnCallRinging);
        _wrapperInstance.OnCallInvite -= new AWCallInviteHandler(WrapperInstance_OnCallInvite);
        _wrapperInstance.OnCallReInviteSDP -= new AWCallReInviteHandler(WrapperInstance_OnCallReInviteSDP);
        _wrapperInstance.OnCallHold -= new AWCallHoldHandler(WrapperInstance_OnCallHold);
        _wrapperInstance.OnCallActive -= new AWCallActiveHandler(_wrapperInstance_OnCallActive);
        _wrapperInstance.OnRemotePartUpdate -= new EventHandler<RemotePartUpdateArgs>(_wrapperInstance_OnRemotePartUpdate);
        _wrapperInstance.OnSipNotify -= new EventHandler<SipNotifyArgs>(_wrapperInstance_OnSipNotify);
        _wrapperInstance.OnFailure -= new EventHandler<FailureArgs>(_wrapperInstance_OnFailure);
        _wrapperInstance.OnFeaturesReceive -= new AWFeaturesHandler(wrapperInstance_OnFeaturesReceive);
        _wrapperInstance.OnChatNew -= new AWChatNewHandler(_wrapperInstance_OnChatNew);
        _wrapperInstance.OnChatClose -= new AWChatCloseHandler(_wrapperInstance_OnChatClose);
        _wrapperInstance.OnChatEstablished -= new AWChatEstablishedHandler(_wrapperInstance_OnChatEstablished);
        _wrapperInstance.OnFileTransferNew -= new AWFileTransferHandler(_wrapperInstance_OnFileTransferNew);
        _wrapperInstance.OnFileTransferCancel -= new AWFileTransferStatusHandler(_wrapperInstance_OnFileTransferCancel);
        _wrapperInstance.OnFileTransferReceiveStart -= new AWFileTransferStatusHandler(_wrapperInstance_OnFileTransferReceiveStart);
        _wrapperInstance.OnFileTransferSendStart -= new AWFileTransferSendHandler(_wrapperInstance_OnFileTransferSendStart);
        _wrapperInstance.OnFeatureCodeChanged -= new AWFeatureCodeChangeHandler(_wrapperInstance_OnFeatureCodeChanged);
      }

      _isStartRequired = false;
    }

    /// <summary>
    /// Gets the data of the displayName variable from SIP header - To: "Ignored Data"
    /// </summary>
    /// <param name="localPart">the sip header part</param>
    /// <returns>the displayName</returns>
    private static string parseAccountDisplayName(string localPart)
    {
      try
      {
        // First tries an exact match on the account's NotifyUri, then a case-insensitive match of
        // the part before "@". For example "1001@host" matches an account whose SipUriUser is
        // "1001" and returns its DisplayName. Any exception, such as a null localPart at IndexOf,
        // returns the input unchanged.
        var account = _accountList.Find(info => info.SipIdentity.NotifyUri == localPart);
        if (account != null)
          return account.DisplayName;

        string userPart = localPart;
        int index = localPart.IndexOf("@");
        if (index >= 0)
        {
          userPart = localPart.Substring(0, index);
        }

        account = _accountList.Find(info => info.SipIdentity.SipUriUser.ToLower() == userPart.ToLower());
        if (account != null)
          return account.DisplayName;
      }
      catch { }
      return localPart;
    }

    #endregion
    #region Subclass AccountInfo
    public delegate void MainAccountChangedHandler(AccountInfo[] accountInfoList, string displayName, string number);
    private delegate void ChangeMainAccountHandler(string id);
    public delegate void RegistrarChangedHandler(string registrar);

    /// <summary>
    /// Private delegates used only to run the workers through BeginInvoke.
    /// </summary>
    private delegate void initHandler();
    private delegate void disposeHandler(bool reset);
    private delegate void registerHandler();
    private delegate void unregisterHandler();

    /// <summary>
    /// The identity fields are fixed by the constructor, while IsMainAccount, Rid, RegisterState,
    /// IsError, IsRetrying and the message fields change during registration.
    /// </summary>
    public class AccountInfo
    {
      public AccountInfo(string id, bool isMainAccount, string displayName, string userName, string password, string number, string registrar, string domain, string realm, string outboundProxy, int reregister, List<FeatureCode> featureList, string voicemail, bool isDisabled = false)
      {
        ID = id;
        // An empty id gets a new GUID, so two accounts built from the same data differ in ID;
        // Equals ignores ID.
        if (string.IsNullOrEmpty(ID))
          ID = Guid.NewGuid().ToString();

        IsMainAccount = isMainAccount;

        IsDisabled = isDisabled;

        IsEnabled = !IsDisabled;

        UserName = String.IsNullOrEmpty(userName) ? String.Empty : userName;

        Password = String.IsNullOrEmpty(password) ? String.Empty : password;

        Number = String.IsNullOrEmpty(number) ? String.Empty : number;

        // Falls back to the already normalised Number, so it can end up empty.
        DisplayName = String.IsNullOrEmpty(displayName) ? Number : displayName;

        Registrar = String.IsNullOrEmpty(registrar) ? String.Empty : registrar;

        Domain = String.IsNullOrEmpty(domain) ? String.Empty : domain;

        OutBoundProxy = String.IsNullOrEmpty(outboundProxy) ? String.Empty : outboundProxy;

        Voicemail = String.IsNullOrEmpty(voicemail) ? String.Empty : voicemail;

        FeatureCodeList = featureList;

        Realm = realm;

        // Re-registration interval with a floor of 70: 60 becomes 70, while 3600 stays 3600.
        ReInterval = reregister < 70 ? 70 : reregister;

        // Host is Domain with ".DomainSuffix" added, or DomainSuffix alone when there is no
        // domain, or else Registrar with ".RegistrarSuffix" added. For example domain "d" with
        // suffix "s" gives "d.s", and registrar "r" with registrar suffix "x" and no domain suffix
        // gives "r.x". The suffixes are the class-wide values at construction time.
        Host = string.Empty;

        if (!string.IsNullOrEmpty(Domain))
        {
          Host = Domain;

          if (!string.IsNullOrEmpty(DomainSuffix))
            Host = Host + (string.IsNullOrEmpty(Host) ? DomainSuffix : "." + DomainSuffix);
        }
        else if (!string.IsNullOrEmpty(DomainSuffix))
          Host = DomainSuffix;
        else
        {
          Host = Registrar;

          if (!string.IsNullOrEmpty(RegistrarSuffix))
            Host = Host + (string.IsNullOrEmpty(Host) ? RegistrarSuffix : "." + RegistrarSuffix);
        }

        Gateway = Registrar;

        // Tests the raw outboundProxy argument. The port is then cut off at the first colon, so
        // "proxy:5060" becomes "proxy".
        if (!string.IsNullOrEmpty(outboundProxy))
          Gateway = outboundProxy;

        if (Gateway.Contains(":"))
        { //remove the port number if exists
          int found = Gateway.IndexOf(":");
          if (found >= 0)
            Gateway = Gateway.Substring(0, found);
        }

        // Built even when Registrar is empty, which gives "sip:".
        Proxy = "sip:" + Registrar;

        // Runs after Host is built, so Domain also carries the suffix: domain "d" with suffix "s"
        // ends as "d.s".
        if (!string.IsNullOrEmpty(DomainSuffix))
          Domain = Domain + (string.IsNullOrEmpty(Domain) ? DomainSuffix : "." + DomainSuffix);

        // Produces text such as "\"Name\" <sip:Number@Host>" and parses it into the identity used
        // by registration and by parseAccountDisplayName.
        SipIdentity = Spliter.Parse("\"" + DisplayName + "\" <sip:" + Number + "@" + Host + ">");

        IsRetrying = false;
      }

      public bool IsMainAccount { get; set; }
      public bool IsDisabled { get; private set; }
      public bool IsEnabled { get; private set; }
      public bool IsError { get; set; }
      public bool IsRetrying { get; set; }
      public string ID { get; private set; }
      public string DisplayName { get; private set; }
      public string UserName { get; private set; }
      public string Password { get; private set; }
      public string Number { get; private set; }
      public string Registrar { get; private set; }
      public string Domain { get; private set; }
      public string Host { get; private set; }
      public string Gateway { get; private set; }
      public string Proxy { get; private set; }
      public string Realm { get; private set; }
      public string OutBoundProxy { get; private set; }
      public string Voicemail { get; private set; }
      public string ErrorMessage { get; set; }
      public string Reason { get; set; }
      public int ReInterval { get; private set; }
      public int Rid { get; set; }
      public List<FeatureCode> FeatureCodeList { get; set; }
      public ParsedAddress SipIdentity { get; private set; }
      public Register_Status RegisterState { get; set; }
      public int IconState
      {
        // Returns 99 for a disabled account. A main account returns 10 on error, 12 when
        // unregistered or deactivated, and 11 otherwise. Other accounts return the same codes
        // minus 10: 0, 2 and 1.
        get
        {
          if (IsDisabled)
            return 99;
          if (IsMainAccount)
          {
            if (IsError)
              return 10;
            if (RegisterState == Register_Status.UNREGISTERED || RegisterState == Register_Status.DEACTIVATED)
              return 12;
            return 11;
          }
          else
          {
            if (IsError)
              return 0;
            if (RegisterState == Register_Status.UNREGISTERED || RegisterState == Register_Status.DEACTIVATED)
              return 2;
            return 1;
          }
        }
      }

      /// <summary>
      /// Compares credentials, addresses, display name and IsEnabled. It ignores ID, the main flag,
      /// voicemail, interval, feature codes and state, so changes only there do not make
      /// ChangeAccountList ask for re-init. This is an overload, not an override of object.Equals,
      /// and a null argument throws.
      /// </summary>
      public bool Equals(AccountInfo ai)
      {
        if (UserName != ai.UserName)
          return false;
        if (Password != ai.Password)
          return false;
        if (Proxy != ai.Proxy)
          return false;
        if (Number != ai.Number)
          return false;
        if (OutBoundProxy != ai.OutBoundProxy)
          return false;
        if (DisplayName != ai.DisplayName)
          return false;
        if (IsEnabled != ai.IsEnabled)
          return false;
        if (Domain != ai.Domain)
          return false;
        if (Registrar != ai.Registrar)
          return false;
        if (Realm != ai.Realm)
          return false;
        if (Host != ai.Host)
          return false;
        if (Gateway != ai.Gateway)
          return false;
        return true;
      }
    }
    #endregion
  }
}
