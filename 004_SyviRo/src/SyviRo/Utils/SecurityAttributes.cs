/*
 * Sequential layout keeps the field order of length, descriptor pointer and inherit flag for
 * native interop.
 */
using System.Runtime.InteropServices;

namespace SyviRo.Utils;

[StructLayout(LayoutKind.Sequential)]
public struct SecurityAttributes
{
	public int  length;
	public nint lpSecurityDescriptor;
	public bool bInheritHandle;
}
