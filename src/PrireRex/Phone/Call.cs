/*
 * Holds the identifiers and state flags of one phone call; both constructors parse the remote
 * address and assign a new UUID that cannot change afterwards.
 */
using PrireRex.Number;
using System;

namespace PrireRex.Phone
{
    public class Call
    {
        /// <summary>
        /// Leaves State at its enum default, while the second constructor also sets the state.
        /// </summary>
        public Call(int cid, int did, int tid, string remotePart, string localPart, bool isVideo, Call_Direction direction)
        {
            this.UUID = Guid.NewGuid();
            this.Cid = cid;
            this.Did = did;
            this.Tid = tid;
            this.RemotePart = Spliter.Parse(remotePart);
            this.LocalPart = localPart;
            this.IsVideo = isVideo;
            this.Direction = direction;
        }

        public Call(int cid, int did, int tid, string remotePart, string localPart, bool isVideo, Call_State state, Call_Direction direction)
        {
            this.UUID = Guid.NewGuid();
            this.Cid = cid;
            this.Did = did;
            this.Tid = tid;
            this.RemotePart = Spliter.Parse(remotePart);
            this.LocalPart = localPart;
            this.IsVideo = isVideo;
            this.State = state;
            this.Direction = direction;
        }

        public int Cid { get; set; }
        public int Did { get; set; }
        public int Tid { get; set; }
        /// <summary>
        /// Not set by either constructor, so it stays 0 until assigned.
        /// </summary>
        public int RefererCid { get; set; }
        public Guid UUID { get; private set; }
        public Call_Direction Direction { get; set; }
        public Call_State State { get; set; }
        public Spliter.ParsedAddress RemotePart { get; set; }
        public string LocalPart { get; set; }
        public string RecordingFullFileName { get; set; }
        /// <summary>
        /// Backed by an explicit field; reading and writing behave like an automatic property.
        /// </summary>
        public bool IsHold { get { return _isHold; } set { _isHold = value; } }
        public bool IsVideo { get; set; }
        public bool IsMedia { get; set; }
        public bool IsConf { get; set; }
        public bool IsRec { get; set; }
        public bool IsCTI { get; set; }
        public bool IsMute { get; set; }

        private bool _isHold;
    }
}
