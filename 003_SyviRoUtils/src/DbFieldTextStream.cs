/*
 * Reads the first column of the first row of a command's result as text through
 * DbDataReader.GetTextReader and returns it as bytes in a single-byte encoding. Each character
 * becomes one byte, so Position counts both. The command runs in the constructor with
 * SequentialAccess, and characters are read into a reusable block, then encoded into the caller's
 * buffer. The reader, command and connection are released after a short read or on disposal.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;

namespace SyviRo.Utils
{
  public class DbFieldTextStream : Stream
  {
    DbConnection conn = null;
    DbCommand command = null;
    TextReader fieldReader = null;
    DbDataReader dataReader = null;
    private readonly Encoding encoding;
    long position = 0;
    char[] block = null;
    public override bool CanRead => true;

    public override bool CanSeek => false;

    public override bool CanWrite => false;

    public override long Length
    {
      get
      {
        if (fieldReader != null)
          throw new InvalidOperationException();
        return 0;
      }
    }

    public override long Position { get => position; set => throw new InvalidOperationException(); }

    // Attention! This feature is not applicable to all databases and data providers, and has unique database-specific performance characteristics
    public DbFieldTextStream(DbConnection conn, DbCommand command, Encoding encoding = null, int charBlockLen = 4096)
    {
      // ASCII is the default. The encoding must report GetMaxByteCount(1) as 2, and Read also
      // throws when a block does not encode to exactly one byte per character.
      if (encoding == null)
        encoding = Encoding.ASCII;
      if (encoding.GetMaxByteCount(1) != 2)
        throw new ArgumentException("encoding is not single byte");
      this.encoding = encoding;
      this.conn = conn;
      this.command = command;
      CommandBehavior cmdBehavior = CommandBehavior.SequentialAccess;
      DbDataReader fieldReader = command.ExecuteReader(cmdBehavior);
      this.dataReader = fieldReader;
      if (fieldReader.Read())
      {
        this.fieldReader = fieldReader.GetTextReader(0);
        this.position = 0;
        // charBlockLen only sets the starting block size; Read enlarges the block when a larger
        // count is requested.
        this.block = new char[charBlockLen];
      }
    }
    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      throw new InvalidOperationException();
    }

    public override void SetLength(long value)
    {
      throw new InvalidOperationException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      if (fieldReader == null)
        return 0;
      // The block must hold count characters because each character fills one byte of buffer.
      if (block.Length < count)
        block = new char[count];
      // ReadBlock keeps reading until count characters arrive or the text ends, so a shorter
      // result marks the end. Example: 10,000 characters read with count 4096 give 4096, 4096 and
      // 1808; the last call closes the reader, and the next Read returns 0.
      int charsRead = fieldReader.ReadBlock(this.block, 0, count);
      if (charsRead != count)
        closeSql();
      // The characters from a final short read are still encoded and returned after closing; only
      // a result of 0 returns at once.
      if (charsRead <= 0)
        return charsRead;
      int bytesRead = encoding.GetBytes(block, 0, charsRead, buffer, offset);
      // A character that does not map to exactly one byte would break the one-byte-per-character
      // count, so the read throws instead.
      if (bytesRead != charsRead)
        throw new InvalidOperationException();
      this.position += bytesRead;
      return bytesRead;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      throw new InvalidOperationException();
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      closeSql();
    }

    /// <summary>
    /// Same release order as the other field streams: text reader, data reader, command, then
    /// connection.
    /// </summary>
    void closeSql()
    {
      try
      {
        fieldReader?.Dispose();
        fieldReader = null;
      }
      catch
      {
      }
      try
      {
        dataReader?.Dispose();
        dataReader = null;
      }
      catch
      {
      }
      try
      {
        command?.Dispose();
        command = null;
      }
      catch
      {
      }
      try
      {
        if (conn != null)
        {
          try
          {
            conn.Close();
          }
          catch
          {
          }
          conn.Dispose();
          conn = null;
        }
      }
      catch
      {
      }
    }
  }
}
