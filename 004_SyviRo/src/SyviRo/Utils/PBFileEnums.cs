/*
 * Enums for file access, line or stream mode, seek origin, append or replace writing, and file
 * locking.
 */
namespace SyviRo.Utils;

public enum PBFileAccess
{
	Read,
	Write
}

public enum PBFileMode
{
	LineMode,
	StreamMode
}

public enum PBSeekType
{
	FromBeginning = 0,
	FromEnd = 2
}

public enum PBWriteMode
{
	Append,
	Replace
}

public enum PBFileLock
{
	LockReadwrite,
	LockRead,
	LockWrite,
	Shared,
	LockNone
}
