/*
 * Two plain value structs: one holds video codec timing and bandwidth settings, the other pairs a
 * size with a pointer to UTF-8 text.
 */
using System;

namespace PrireRex.Amsip
{
    public struct am_video_codec_attr
    {
        public Int32 ptime;
        public Int32 maxptime;
        public Int32 upload_bandwidth;
        public Int32 download_bandwidth;
        public am_video_codec_attr(Int32 _upload_bandwidth, Int32 _download_bandwidth)
        {
            // The constructor leaves ptime and maxptime at zero and sets only the bandwidths.
            this.ptime = 0;
            this.maxptime = 0;
            this.upload_bandwidth = _upload_bandwidth;
            this.download_bandwidth = _download_bandwidth;
        }
    }

    public struct MST140Block
    {
        public int Size;
        /// <summary>
        /// Raw address of the text, which neither struct allocates or frees.
        /// </summary>
        public IntPtr Utf8String;

        public MST140Block(int size, IntPtr utf8String)
        {
            Size = size;
            Utf8String = utf8String;
        }
    }
}
