/*
 * Defines the data carriers of the phone layer: presence subscription state per address, feature
 * items, chat sessions and settings entries. Presence_Notify groups several Presence_SubscribeItem
 * entries under one ParsedAddress. Presence_Notify, Presence_SubscribeItem and Feature_Item are
 * structs, so changing a copy read out of a list or a field does not change the stored element;
 * the element must be written back. ChatCore and Property are classes and are shared by reference.
 */
using static PrireRex.Number.Spliter;
using PrireRex.PBX;
using System;
using System.Collections.Generic;

namespace PrireRex.Phone
{
    /// <summary>
    /// Struct Presence_Notify
    /// </summary>
    public struct Presence_Notify
    {
        public List<Presence_SubscribeItem> RegTypes;
        public Presence_Status Status;
        public bool IsRegistered;
        public ParsedAddress Address;

        /// <summary>
        /// A new notify always starts with status UNKNOWN and not registered; the regTypes list is
        /// kept by reference, so later changes to the caller's list are visible here.
        /// </summary>
        public Presence_Notify(ParsedAddress address, List<Presence_SubscribeItem> regTypes)
        {
            Status = Presence_Status.UNKNOWN;
            Address = address;
            RegTypes = regTypes;
            IsRegistered = false;
        }
    }

    /// <summary>
    /// Struct Presence_SubscribeItem
    /// </summary>
    public struct Presence_SubscribeItem
    {
        public string SubscriptionId;
        public string Proxy;
        public string EventString;
        public string Accept;
        public int ExpireRegister;
        public int ExpireUnRegister;
        public int Did;
        public bool IsSend;
        public bool IsReceived;

        /// <summary>
        /// Did starts at -1 rather than 0, and IsSend and IsReceived both start false.
        /// </summary>
        public Presence_SubscribeItem(string subscriptionId, string proxy, string eventString, string accept, int expireRegister, int expireUnRegister)
        {
            SubscriptionId = subscriptionId;
            Proxy = proxy;
            EventString = eventString;
            Accept = accept;
            ExpireRegister = expireRegister;
            ExpireUnRegister = expireUnRegister;
            Did = -1;
            IsSend = false;
            IsReceived = false;
        }
    }

    /// <summary>
    /// Struct Feature_Item
    /// </summary>
    public struct Feature_Item
    {
        public string Code;
        public bool Enabled;
        public string ExtValue;

        public Feature_Item(string code, bool enabled, string extValue)
        {
            Code = code;
            Enabled = enabled;
            ExtValue = extValue;
        }
    }

    /// <summary>
    /// Class ChatCore
    /// </summary>
    public class ChatCore
    {
        public string InviteUri { get; set; }
        public int Cid { get; set; }
        public int Did { get; set; }
        public ParsedAddress OtherPart { get; set; }
        public Queue<string> MessageQueue { get; set; }
        public bool IsNotAvailable { get; set; }
        /// <summary>
        /// A fresh Guid is made in each constructor, and the private setter keeps it from being
        /// replaced from outside.
        /// </summary>
        public Guid UUID { get; private set; }

        /// <summary>
        /// This overload leaves MessageQueue null, Cid and Did at 0 and OtherPart unset, so code
        /// using it must create the queue before enqueuing.
        /// </summary>
        public ChatCore(string inviteUri)
        {
            UUID = Guid.NewGuid();
            InviteUri = inviteUri;
        }

        public ChatCore(string inviteUri, int cid, int did, ParsedAddress from)
        {
            UUID = Guid.NewGuid();
            InviteUri = inviteUri;
            Cid = cid;
            Did = did;
            OtherPart = from;
            IsNotAvailable = false;
            MessageQueue = new Queue<string>();
        }
    }

    /// <summary>
    /// Class Property
    /// </summary>
    public class Property
    {
        public Property(string name, string value, bool isReadOnly, System.Collections.Generic.SortedList<string, string> comboItem, bool isAccountSettings = false)
        {
            Name = name;
            Value = value;
            IsReadOnly = isReadOnly;
            IsAccountSettings = isAccountSettings;
            ComboItem = comboItem;

            // ComboItem is never null after construction. IsCombo is true whenever a list was
            // passed, even an empty one; for example, passing null gives an empty list and IsCombo
            // false.
            if (ComboItem == null)
            {
                ComboItem = new System.Collections.Generic.SortedList<string, string>();
            }
            else
            {
                IsCombo = true;
            }
        }

        public string Name { get; set; }
        public string Value { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsCombo { get; set; }
        public bool IsAccountSettings { get; set; }
        public System.Collections.Generic.SortedList<string, string> ComboItem { get; set; }
    }
}
