using System;
using System.IO;
using System.Net;

namespace Torritix.Asimov.Transfer
{

    /// <summary>
    /// Response Segment with Stream Position for Segments
    /// </summary>
    public class HttpWebResponseSegment
    {
        public Int64 StartPosition { get; set; }
        public Int64 EndPosition { get; set; }
        public Stream SegmentStream { get; set; }
        public WebExceptionStatus State { get; set; }
        public int Retry { get; set; }
    }
}
