/*
 * Wraps the enter and exit calls of a ReaderWriterLockSlim in disposable tokens, so a using block
 * holds a read, upgradeable-read or write lock for exactly its scope. Each token enters its lock
 * in the constructor and exits it in Dispose, then clears its reference, so a second Dispose does
 * nothing instead of exiting the lock twice.
 */
using System;
using System.Threading;

namespace SyviRo.Utils {
	public static class ReaderWriterLockSlimExtensions {
		public static IDisposable Read(this ReaderWriterLockSlim obj) {
			return new ReadLockToken(obj);
		}

		public static IDisposable UpgradeableRead(this ReaderWriterLockSlim obj) {
			return new UpgradeableReadLockToken(obj);
		}

		public static IDisposable Write(this ReaderWriterLockSlim obj) {
			return new WriteLockToken(obj);
		}

		private sealed class ReadLockToken : IDisposable {
			private ReaderWriterLockSlim sync;
			public ReadLockToken(ReaderWriterLockSlim sync) {
				this.sync = sync;
				sync.EnterReadLock();
			}

			/// <summary>
			/// Dispose has to run on the thread that entered the lock, because ReaderWriterLockSlim
			/// ties held locks to their owning thread.
			/// </summary>
			public void Dispose() {
				sync?.ExitReadLock();
				sync = null;
			}
		}

		private sealed class WriteLockToken : IDisposable {
			private ReaderWriterLockSlim sync;
			public WriteLockToken(ReaderWriterLockSlim sync) {
				this.sync = sync;
				sync.EnterWriteLock();
			}

			public void Dispose() {
				sync?.ExitWriteLock();
				sync = null;
			}
		}

		private sealed class UpgradeableReadLockToken : IDisposable {
			private ReaderWriterLockSlim sync;
			public UpgradeableReadLockToken(ReaderWriterLockSlim sync) {
				this.sync = sync;
				sync.EnterUpgradeableReadLock();
			}

			public void Dispose() {
				sync?.ExitUpgradeableReadLock();
				sync = null;
			}
		}
	}
}
