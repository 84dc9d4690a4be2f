/*
 * Tracks one SIP file transfer in either direction and reports its progress and outcome through
 * events. An incoming transfer runs ReceiveInit, then ReceiveStart, which polls the native session
 * every 200 ms until a file name arrives and raises OnInitFileTransfer; the caller then picks a
 * target and calls ReceiveStartDownload. An outgoing transfer runs SendInit, then SendStart once
 * the session has cid and did values. In both directions ProgressTimer then polls native byte
 * counts every 500 ms until the percentage reaches 100. Cid, Did and Direction set by the earlier
 * calls are read by every later native query.
 */
using PrireRex.Amsip;
using PrireRex.Number;
using PrireRex.Phone;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;

namespace PrireRex.FileTransfer
{
    public class SipFileTransfer
    {
        #region Constant declarations

        private const int RECEIVE_FILENAME_INTERVAL = 200;
        private const int RECEIVE_PROGRESS_INTERVAL = 500;

        #endregion

        #region Delegates

        public delegate void InitHandler(SipFileTransfer instance);
        public delegate void CompleteHandler(SipFileTransfer instance);
        public delegate void ProgressHandler(int percent);
        public delegate void CancelHandler(Reason reason);

        #endregion

        #region Event declarations

        public event InitHandler OnInitFileTransfer;
        public event CompleteHandler OnCompleteFileTransfer;
        public event ProgressHandler OnProgressTransfer;
        public event CancelHandler OnCancel;

        #endregion

        #region Attribute declarations

        /// <summary>
        /// System.Timers timers fire on thread-pool threads, so the events raised from their
        /// handlers run on those threads as well.
        /// </summary>
        private Timer ReceiveFileNameTimer = new Timer(RECEIVE_FILENAME_INTERVAL);
        private Timer ProgressTimer = new Timer(RECEIVE_PROGRESS_INTERVAL);
        private Timer SaveDialogTimer = new Timer(RECEIVE_PROGRESS_INTERVAL);

        #endregion

        #region Properties declarations

        public int Did { get; set; }
        public int Cid { get; set; }
        public Guid UUID { get; set; }
        public Spliter.ParsedAddress Contact { get; set; }
        public int TransferFileSize { get; set; }
        public bool Complete;
        public DirectionType Direction;
        public FileInfo TransferFileInfo;

        #endregion

        #region Constructors

        /// <summary>
        /// Only this constructor assigns a fresh UUID; the file-name constructor leaves it at
        /// Guid.Empty.
        /// </summary>
        public SipFileTransfer()
        {
            initialize();
            UUID = Guid.NewGuid();
        }

        public SipFileTransfer(string fullFileName)
        {
            TransferFileInfo = new FileInfo(fullFileName);
            initialize();
        }

        #endregion

        #region Method declarations

        private void initialize()
        {
            ReceiveFileNameTimer.Elapsed += ReceiveFileNameTimer_Elapsed;
            ProgressTimer.Elapsed += ProgressTimer_Elapsed;
        }

        /// <summary>
        /// Only stops both polling timers; the handlers stay attached, and calling it more than
        /// once is harmless.
        /// </summary>
        public void Dispose()
        {
            ReceiveFileNameTimer.Stop();
            ProgressTimer.Stop();
        }

        /// <summary>
        /// Reads the final byte counts once and decides the outcome: a transfer that reached 100
        /// percent is reported as complete instead of cancelled, so a late cancel of a finished
        /// file is still counted as a success.
        /// </summary>
        public void Cancel(Reason reason)
        {
            am_fileinfo fi = new am_fileinfo();
            int res = SipUA.SessionFileInfo(Cid, Did, ref fi);

            TraceLog.WriteLine(LogMessageType.Debug, "File Info {0}, {1}, {2}, received_bytes: {3}, sent_bytes: {4}, file_size: {5}", res.ToString(), Cid.ToString(), Did.ToString(), fi.bytes_received.ToString(), fi.bytes_sent.ToString(), fi.file_size.ToString());
            int percent = Calculate(fi.file_size, fi.bytes_received);
            if (Direction == DirectionType.outgoing)
            {
                percent = Calculate(fi.file_size, fi.bytes_sent);
            }
            // Calculate can return a negative percentage for negative counts other than -1, so the
            // value is clamped to 0..100 before it is reported.
            if (percent < 0)
            {
                percent = 0;
            }
            if (percent > 100)
            {
                percent = 100;
            }
            if (OnProgressTransfer != null) OnProgressTransfer(percent);
            if (percent >= 100)
            {
                Complete = true;
                if (OnCompleteFileTransfer != null) OnCompleteFileTransfer(this);
            }
            else
            {
                if (OnCancel != null) OnCancel(reason);
            }
            Dispose();
        }

        public void ReceiveInit(int tid, int did, string contact)
        {
            Did = did;
            Contact = Phone.AmsipPhone.GetQualifiedNumber(contact);
        }

        public void ReceiveStart(int cid)
        {
            Direction = DirectionType.incoming;
            Cid = cid;
            ReceiveFileNameTimer.Start();
        }

        public void ReceiveStartDownload(FileInfo fi)
        {
            TransferFileInfo = fi;
            SipUA.SessionReceiveFile(Cid, Did, fi.FullName);
            ProgressTimer.Start();
        }

        /// <summary>
        /// Also stores the native file size in TransferFileSize as a side effect of every poll.
        /// </summary>
        private string GetReceivedFileName()
        {
            am_fileinfo fi = new am_fileinfo();
            int res = SipUA.SessionFileInfo(Cid, Did, ref fi);
            TransferFileSize = fi.file_size;

            string filename = SipUA.GetString(fi.filename);

            // The native name buffer starts with a null byte until the remote side has sent the
            // name, which GetString turns into an empty result; that makes the timer poll again.
            if (filename.Length == 0)
                return string.Empty;

            // The name is cut at the first null character, so any bytes after the terminator in
            // the fixed buffer are dropped.
            if (filename.Contains("\0"))
                return filename.Substring(0, filename.IndexOf("\0"));
            else
                return filename;
        }

        /// <summary>
        /// Returns -1 for an empty list or -2 for a missing file; otherwise it returns the native
        /// session start result. Only files[0] is sent, and Direction is set even when validation
        /// fails.
        /// </summary>
        public int SendInit(string[] files, string identity, string url, string proxy, string outbound_proxy)
        {
            Direction = DirectionType.outgoing;

            if (files.Length == 0) return -1;
            TransferFileInfo = new FileInfo(files[0]);
            if (!TransferFileInfo.Exists) return -2;

            Contact = Phone.AmsipPhone.GetQualifiedNumber(url);

            if (OnInitFileTransfer != null)
                OnInitFileTransfer(this);

            return SipUA.SessionStartFileTransfer(identity, url, proxy, outbound_proxy);
        }

        public void SendStart(int cid, int did)
        {
            Cid = cid;
            Did = did;
            SipUA.SessionSendFile(Cid, Did, TransferFileInfo.FullName, TransferFileInfo.Name);
            ProgressTimer.Start();
        }

        public void SendCancel()
        {
            SipUA.SessionStop(Cid, Did, (int)sip_status_code.SIP_DECLINE);
            if (OnCancel != null) OnCancel(Reason.cancel);
            Dispose();
        }

        /// <summary>
        /// The timer is stopped before each poll and restarted only while the name is still empty,
        /// so polls never overlap and polling ends after the first non-empty name.
        /// </summary>
        private void ReceiveFileNameTimer_Elapsed(object sender, EventArgs e)
        {
            ReceiveFileNameTimer.Stop();
            string filename = GetReceivedFileName();
            if (filename == string.Empty)
            {
                ReceiveFileNameTimer.Start();
                return;
            }
            // The received name is normally a bare file name, so FileInfo resolves it against the
            // current directory; it serves only to describe the offer to OnInitFileTransfer
            // subscribers.
            TransferFileInfo = new FileInfo(filename);
            if (OnInitFileTransfer != null)
                OnInitFileTransfer(this);
        }

        private void ProgressTimer_Elapsed(object sender, EventArgs e)
        {
            ProgressTimer.Stop();

            am_fileinfo fi = new am_fileinfo();
            int res = SipUA.SessionFileInfo(Cid, Did, ref fi);
            TraceLog.WriteLine(LogMessageType.Debug, "File Info {0}, {1}, {2}, received_bytes: {3}, sent_bytes: {4}, file_size: {5}", res.ToString(), Cid.ToString(), Did.ToString(), fi.bytes_received.ToString(), fi.bytes_sent.ToString(), fi.file_size.ToString());
            int percent = Calculate(fi.file_size, fi.bytes_received);
            if (Direction == DirectionType.outgoing)
            {
                percent = Calculate(fi.file_size, fi.bytes_sent);
            }
            if (percent < 0)
            {
                percent = 0;
            }
            if (percent > 100)
            {
                percent = 100;
            }
            if (OnProgressTransfer != null) OnProgressTransfer(percent);
            // Polling continues only below 100, so completion is signalled exactly once by this
            // timer.
            if (percent < 100)
            {
                ProgressTimer.Start();
                return;
            }
            else
            {
                // The sender ends the session itself once everything has been sent; the receiver
                // just stops polling.
                if (Direction == DirectionType.outgoing)
                {
                    SipUA.SessionStop(Cid, Did, (int)sip_status_code.SIP_DECLINE);
                }
                Complete = true;
                if (OnCompleteFileTransfer != null) OnCompleteFileTransfer(this);
            }
        }

        /// <summary>
        /// ASCIIEncoding replaces every byte above 127 with '?'.
        /// </summary>
        private string ByteArrayToString(byte[] arr)
        {
            ASCIIEncoding enc = new ASCIIEncoding();
            return enc.GetString(arr);
        }

        /// <summary>
        /// Turns a byte count into a rounded percentage. A -1 in either value shifts both values up
        /// by one, so (-1, -1) becomes (0, 0) and returns 100, and (1000, -1) becomes (1001, 0) and
        /// returns 0. Equal values return 100. For (1000, 996), 99.6 rounds to 100, but because
        /// value is still below max the result is forced to 99. Values above max and any thrown
        /// exception fall through to 100.
        /// </summary>
        private int Calculate(int max, int value)
        {
            try
            {
                if (max == -1 || value == -1)
                {
                    max = max + 1;
                    value = value + 1;
                }
                if (max == 0 && value == 0)
                {
                    return 100;
                }
                if (max == value)
                {
                    return 100;
                }
                int p = (int)Math.Round(((100.0 / max) * value), 0);
                if (value < max && p == 100)
                    return 99;
                if (p < 100)
                    return p;
            }
            catch { }
            return 100;
        }

        #endregion
    }
}
