/*
 * Declares the contract for a call-control device provider, which raises accept, hangup and mute
 * events and takes call-state notifications through its methods.
 */
using System.Collections.Generic;
using Interop.Plantronics;
using PrireRex.Amsip;
using PrireRex.FileTransfer;
using PrireRex.Interfaces;

namespace PrireRex.Phone
{
    /// <summary>
    /// The mute value is a nullable bool, so handlers must accept null as well as true or false.
    /// </summary>
    public delegate void HidCallMuteHandler(object sender, bool? value);

    public delegate void HidProviderHandler(object sender);

    interface IDeviceProvider
    {
        event HidProviderHandler OnCallAccept;
        event HidProviderHandler OnCallHangup;
        event HidCallMuteHandler OnCallMute;

        string ID { get; }

        void Dispose();
        Dictionary<string, string> HookDeviceList();

        bool IsOwnDevice(string deviceId);

        void HookDeviceChange(string deviceId);

        void CallIncomming();

        void Callinitiate();

        void CallStarted();

        void CallEnded();
        void CallMute(bool value);
    }
}
