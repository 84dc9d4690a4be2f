using PrireRex.Amsip;
using PrireRex.FileTransfer;
using System;
using System.Collections.Generic;
using System.IO;

namespace PrireRex.Phone
{
    /// <summary>
    /// Joins the file-transfer events of the PBX wrapper to SipFileTransfer. A sent file starts
    /// with SendFile; an offered file arrives through OnFileTransferOffered once its name is known,
    /// and is taken with Accept or turned away with Decline. Progress, completion and cancellation
    /// come through the events of each SipFileTransfer.
    /// </summary>
    public static class AmsipFileTransfer
    {
        public delegate void FileTransferHandler(SipFileTransfer transfer);

        public static event FileTransferHandler OnFileTransferOffered;

        private static readonly List<SipFileTransfer> _transferList = new List<SipFileTransfer>();

        internal static void Init()
        {
            AmsipPhone.OnFileTransferNew += AmsipPhone_OnFileTransferNew;
            AmsipPhone.OnFileTransferReceiveStart += AmsipPhone_OnFileTransferReceiveStart;
            AmsipPhone.OnFileTransferSendStart += AmsipPhone_OnFileTransferSendStart;
            AmsipPhone.OnFileTransferCancel += AmsipPhone_OnFileTransferCancel;
        }

        internal static void Dispose()
        {
            AmsipPhone.OnFileTransferNew -= AmsipPhone_OnFileTransferNew;
            AmsipPhone.OnFileTransferReceiveStart -= AmsipPhone_OnFileTransferReceiveStart;
            AmsipPhone.OnFileTransferSendStart -= AmsipPhone_OnFileTransferSendStart;
            AmsipPhone.OnFileTransferCancel -= AmsipPhone_OnFileTransferCancel;
            lock (_transferList)
            {
                foreach (SipFileTransfer transfer in _transferList)
                    transfer.Dispose();
                _transferList.Clear();
            }
        }

        /// <summary>
        /// Offers the file to the receiver; null when not registered or the session did not start.
        /// </summary>
        public static SipFileTransfer SendFile(string receiver, string fullFileName)
        {
            if (!AmsipPhone.IsRegistered || string.IsNullOrEmpty(receiver))
                return null;
            SipFileTransfer transfer = new SipFileTransfer();
            // Held until the transfer is listed, so its answer cannot arrive before it.
            lock (_transferList)
            {
                int cid = transfer.SendInit(new[] { fullFileName }, AmsipPhone.Main_SipIdentity.FullUri,
                    AmsipPhone.GetQualifiedNumber(receiver).InviteUri, AmsipPhone.Main_Proxy, AmsipPhone.Main_OutboundProxy);
                if (cid < 0)
                    return null;
                transfer.Cid = cid;
                add(transfer);
            }
            return transfer;
        }

        /// <summary>
        /// Receives an offered file into the folder, under the name it was sent with.
        /// </summary>
        public static void Accept(SipFileTransfer transfer, string folder)
        {
            transfer.ReceiveStartDownload(new FileInfo(Path.Combine(folder, transfer.TransferFileInfo.Name)));
        }

        /// <summary>
        /// Turns an offered file away; both sides end the transfer.
        /// </summary>
        public static void Decline(SipFileTransfer transfer)
        {
            Cancel(transfer);
        }

        /// <summary>
        /// Ends a transfer on either side, before or while the bytes move.
        /// </summary>
        public static void Cancel(SipFileTransfer transfer)
        {
            if (remove(transfer.Cid) == null)
                return;
            transfer.SendCancel();
        }

        #region wrapper events
        private static void AmsipPhone_OnFileTransferNew(int cid, string from, int did, int tid)
        {
            SipFileTransfer transfer = new SipFileTransfer();
            transfer.Cid = cid;
            transfer.ReceiveInit(tid, did, from);
            transfer.OnInitFileTransfer += t => { if (OnFileTransferOffered != null) OnFileTransferOffered(t); };
            transfer.OnCompleteFileTransfer += t => remove(t.Cid);
            add(transfer);
            SipUA.SessionAnswer(tid, did, SipUA.SIP_CODE_OK, 1);
        }

        private static void AmsipPhone_OnFileTransferReceiveStart(int cid)
        {
            SipFileTransfer transfer = find(cid);
            if (transfer != null)
                transfer.ReceiveStart(cid);
        }

        private static void AmsipPhone_OnFileTransferSendStart(int cid, int did)
        {
            SipFileTransfer transfer = find(cid);
            if (transfer != null)
            {
                transfer.OnCompleteFileTransfer += t => remove(t.Cid);
                transfer.SendStart(cid, did);
            }
        }

        /// <summary>
        /// The far side ended the transfer: a receiver that has every byte completes, any other
        /// transfer is cancelled.
        /// </summary>
        private static void AmsipPhone_OnFileTransferCancel(int cid)
        {
            SipFileTransfer transfer = remove(cid);
            if (transfer != null && !transfer.Complete)
                transfer.Cancel(Reason.cancel);
        }
        #endregion

        private static void add(SipFileTransfer transfer)
        {
            lock (_transferList)
                _transferList.Add(transfer);
        }

        private static SipFileTransfer find(int cid)
        {
            lock (_transferList)
                return _transferList.Find(t => t.Cid == cid);
        }

        private static SipFileTransfer remove(int cid)
        {
            lock (_transferList)
            {
                SipFileTransfer transfer = _transferList.Find(t => t.Cid == cid);
                if (transfer != null)
                    _transferList.Remove(transfer);
                return transfer;
            }
        }
    }
}
