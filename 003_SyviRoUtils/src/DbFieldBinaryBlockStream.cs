/*
 * Exposes the first column of the first row of a command's result as a forward-only, read-only
 * stream, reading it in chunks with DbDataReader.GetBytes at a running offset. The command runs in
 * the constructor with SequentialAccess, so the provider can deliver the field without buffering
 * the whole row. The stream owns the connection and command and releases them, with the reader,
 * after a short read or on disposal.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;

namespace SyviRo.Utils
{
  public class DbFieldBinaryBlockStream : Stream
  {
    DbConnection conn = null;
    DbCommand command = null;
    DbDataReader fieldReader = null;
    long position = 0;
    public override bool CanRead => true;

    public override bool CanSeek => false;

    public override bool CanWrite => false;

    public override long Length
    {
      get
      {
        // The field length is not known while reading, so Length throws until the reader is closed
        // and then reports 0.
        if (fieldReader != null)
          throw new InvalidOperationException();
        return 0;
      }
    }

    public override long Position { get => position; set => throw new InvalidOperationException(); }

    // Attention! This feature is not applicable to all databases and data providers, and has unique database-specific performance characteristics
    public DbFieldBinaryBlockStream(DbConnection conn, DbCommand command)
    {
      this.conn = conn;
      this.command = command;
      CommandBehavior cmdBehavior = CommandBehavior.SequentialAccess;
      DbDataReader fieldReader = command.ExecuteReader(cmdBehavior);
      // With no row, the reader is disposed at once and fieldReader stays null, so every Read
      // returns 0.
      if (fieldReader.Read())
      {
        this.fieldReader = fieldReader;
        this.position = 0;
      }
      else
        fieldReader.Dispose();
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
      // GetBytes returns fewer bytes than count only at the end of the field. Example: a
      // 10,000-byte field read with count 4096 gives 4096, 4096, then 1808; that short read closes
      // everything, and the next call returns 0.
      long bytesRead = fieldReader.GetBytes(0, position, buffer, offset, count);
      this.position += bytesRead;
      if (bytesRead != count)
        closeSql();
      return (int)bytesRead;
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
    /// Each resource is released in its own try, so a failure in one does not keep the later ones
    /// open. Fields are set to null once released, so a repeated call skips them.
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
