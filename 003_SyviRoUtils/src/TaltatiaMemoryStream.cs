using System.IO;

namespace SyviRo.Utils
{
    /// <summary>
    /// MemoryStream that drops its buffer on Dispose unless PreserveBytesAfterDispose is set, in
    /// which case ToArray still gives the written bytes after Dispose.
    /// </summary>
    public class TaltatiaMemoryStream : MemoryStream
    {
        public bool PreserveBytesAfterDispose { get; set; }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !PreserveBytesAfterDispose && CanWrite)
            {
                SetLength(0);
                Capacity = 0;
            }
            base.Dispose(disposing);
        }
    }
}
