/*
 * Tracks the user's own presence from the main account's registration state and from the feature
 * list, and passes on contact presence and voicemail events from AmsipPhone. The own status is
 * stored in one field, and OnChangeOwnStatus is raised only when that value actually changes. Init
 * subscribes to the four AmsipPhone events and Dispose removes them.
 */
using System.Collections.Generic;
using static PrireRex.Number.Spliter;

namespace PrireRex.Phone
{
    public static class AmsipPresence
    {
        /// <summary>
        /// Starts at the enum's default value and is changed only by the account and feature
        /// handlers.
        /// </summary>
        private static Own_Presence_Status _presenceStatus;
        public static event PresenceVoiceMsgHandler OnVoiceMail;
        public static event PresenceStatusHandler OnChangeStatus;
        public static event PresenceOwnStatusHandler OnChangeOwnStatus;

        static AmsipPresence()
        {
        }

        internal static void Init()
        {
            AmsipPhone.OnAccountStateChanged += AmsipPhone_OnAccountStateChanged;
            AmsipPhone.OnPresenceStatusChange += AmsipPhone_OnPresenceStatusChange;
            AmsipPhone.OnVoiceMailReceived += AmsipPhone_OnVoiceMail;
            AmsipPhone.OnFeaturesReceived += AmsipPhone_OnFeaturesReceive;
        }

        public static void Dispose()
        {
            AmsipPhone.OnAccountStateChanged -= AmsipPhone_OnAccountStateChanged;
            AmsipPhone.OnPresenceStatusChange -= AmsipPhone_OnPresenceStatusChange;
            AmsipPhone.OnVoiceMailReceived -= AmsipPhone_OnVoiceMail;
            AmsipPhone.OnFeaturesReceived -= AmsipPhone_OnFeaturesReceive;
        }

        /// <summary>
        /// Only the first main account in the array is used, because every branch returns. A
        /// successful registration state sets ONLINE and any other state sets OFFLINE, so
        /// registering again replaces DND with ONLINE.
        /// </summary>
        private static void AmsipPhone_OnAccountStateChanged(AmsipPhone.AccountInfo[] accountInfoList)
        {
            foreach (var info in accountInfoList)
            {
                if (info.IsMainAccount)
                    switch (info.RegisterState)
                    {
                        case Register_Status.SUCCESS:
                        case Register_Status.SUCCESS_FULL_VERSION:
                            if (_presenceStatus == Own_Presence_Status.ONLINE)
                                return;
                            _presenceStatus = Own_Presence_Status.ONLINE;
                            if (OnChangeOwnStatus != null)
                                OnChangeOwnStatus(Own_Presence_Status.ONLINE);
                            return;

                        default:
                            if (_presenceStatus == Own_Presence_Status.OFFLINE)
                                return;
                            _presenceStatus = Own_Presence_Status.OFFLINE;
                            if (OnChangeOwnStatus != null)
                                OnChangeOwnStatus(Own_Presence_Status.OFFLINE);
                            return;
                    }
            }
        }

        private static void AmsipPhone_OnVoiceMail(bool available, int newCount, int totalCount)
        {
            // Voicemail notices are dropped while AmsipPhone.Voicemail is empty.
            if (AmsipPhone.Voicemail.Length == 0)
                return;
            if (OnVoiceMail != null)
                OnVoiceMail(available, newCount, totalCount);
        }

        private static void AmsipPhone_OnPresenceStatusChange(ParsedAddress addressParser, Presence_Status status)
        {
            if (OnChangeStatus != null)
                OnChangeStatus(addressParser, status);
        }

        private static void AmsipPhone_OnFeaturesReceive(List<Feature_Item> items)
        {
            // Find returns the type's default when no item matches, so Code is checked again
            // before the item is used.
            var doNotDisturb = items.Find(f => f.Code == "446");
            if (doNotDisturb.Code != "446")
                return;
            // An enabled feature sets DND. A disabled one sets ONLINE, even when the stored status
            // was OFFLINE.
            if (doNotDisturb.Enabled)
            {
                if (_presenceStatus == Own_Presence_Status.DND)
                    return;
                _presenceStatus = Own_Presence_Status.DND;
                if (OnChangeOwnStatus != null)
                    OnChangeOwnStatus(Own_Presence_Status.DND);
            }
            else
            {
                if (_presenceStatus == Own_Presence_Status.ONLINE)
                    return;
                _presenceStatus = Own_Presence_Status.ONLINE;
                if (OnChangeOwnStatus != null)
                    OnChangeOwnStatus(Own_Presence_Status.ONLINE);
            }
        }
    }
}
