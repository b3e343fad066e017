/*
 * Exposes the first column of the first row of a command's result as a read-only, forward-only
 * stream by passing reads through to the stream from DbDataReader.GetStream. The command runs in
 * the constructor with SequentialAccess. The stream owns the connection, command and reader, and
 * releases them when a read returns no data or when the stream is disposed.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;

namespace SyviRo.Utils
{
  public class DbFieldBinaryStream : Stream
  {
    DbConnection conn = null;
    DbCommand command = null;
    Stream fieldStream = null;
    DbDataReader dataReader = null;
    public override bool CanRead => true;

    public override bool CanSeek => false;

    public override bool CanWrite => false;

    /// <summary>
    /// Length and Position come from the provider's stream and are 0 when no row was returned.
    /// </summary>
    public override long Length => fieldStream?.Length ?? 0;

    public override long Position { get => fieldStream?.Position ?? 0; set => throw new InvalidOperationException(); }

    // Attention! This feature is not applicable to all databases and data providers, and has unique database-specific performance characteristics
    public DbFieldBinaryStream(DbConnection conn, DbCommand command)
    {
      this.conn = conn;
      this.command = command;
      // First read one record
      CommandBehavior cmdBehavior = CommandBehavior.SequentialAccess;
      DbDataReader fieldReader = command.ExecuteReader(cmdBehavior);
      this.dataReader = fieldReader;
      // With no row, fieldStream stays null and Read returns 0, while the reader stays open until
      // disposal.
      if (fieldReader.Read())
      {
        this.fieldStream = fieldReader.GetStream(0);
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
      if (fieldStream == null)
        return 0;
      // The provider's stream may return fewer bytes than count before its end, so only a zero
      // result is taken as the end. A request for 0 bytes also returns 0, and the count > 0 test
      // keeps that request from closing the stream.
      int buffLen = fieldStream.Read(buffer, offset, count);
      // A zero-byte read is treated as the end and releases the reader.
      if (buffLen == 0 && count > 0)
        closeSql();
      return buffLen;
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
    /// Releases resources from the field stream down to the connection, each in its own try, so one
    /// failure does not leave the rest open.
    /// </summary>
    void closeSql()
    {
      try
      {
        fieldStream?.Dispose();
        fieldStream = null;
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
