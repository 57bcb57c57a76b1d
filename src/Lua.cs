/*
 * Managed helpers for a Lua native interop layer: plain classes mirror debug records and library
 * registrations, adapters expose a .NET Stream as Lua reader and writer callbacks, a counter lives
 * in native memory, and an interjector queues work or a cancellation for one state. Cancel and
 * Interject record their request, then enable the hook on the state through LuaWrapper.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;

namespace Lua
{
	public class LuaDebug
	{
		public LuaHookEventCode @event;
		public string name;
		public string namewhat;
		public string what;
		public string source;
		public int currentline;
		public int linedefined;
		public int lastlinedefined;
		public byte nups;
		public byte nparams;
		public sbyte isvararg;
		public sbyte istailcall;
		public sbyte[] short_src;
	}
	public class LuaLReg
	{
		public string name;
		public LuaCFunction func;
	}
	public class LuaStreamReader : IDisposable
	{
		private Stream stream;
		private byte[] buffer;
		private GCHandle bufferHandle;
		private LuaReader readerDelegate;

		public unsafe LuaStreamReader(Stream stream)
		{
			this.stream = stream;
			// A 16 KB buffer is pinned so its address stays fixed while native code reads each
			// chunk.
			buffer = new byte[16384];
			bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			readerDelegate = read;
		}

		public LuaReader Reader
		{
			get
			{
				return readerDelegate;
			}
		}

		/// <summary>
		/// Each call refills the whole buffer from the stream and returns its pinned address, with
		/// sz set to the byte count, so 0 at end of stream. The previous chunk is overwritten, so
		/// it must be consumed before the next call.
		/// </summary>
		unsafe sbyte* read(lua_State* L, void* ud, nuint* sz)
		{
			*sz = (nuint)stream.Read(buffer, 0, buffer.Length);
			return (sbyte*)bufferHandle.AddrOfPinnedObject();
		}

		protected virtual void Dispose(bool disposing)
		{
			// Checking IsAllocated makes a second Dispose harmless.
			if (disposing && bufferHandle.IsAllocated) {
				bufferHandle.Free();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
	public class LuaStreamWriter
	{
		private Stream stream;
		private LuaWriter writerDelegate;

		public unsafe LuaStreamWriter(Stream stream)
		{
			this.stream = stream;
			writerDelegate = write;
		}

		public LuaWriter Writer
		{
			get
			{
				return writerDelegate;
			}
		}

		[SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
		unsafe int write(lua_State* L, void* p, uint sz, void* ud)
		{
			// Wraps the sz-byte native block without copying it first, then copies it into the
			// target stream and reports 0.
			using (var stream = new UnmanagedMemoryStream((byte*)p, sz)) {
				stream.CopyTo(this.stream);
			}
			return 0;
		}
	}
	public class LuaAllocTracker : IDisposable
	{
		internal unsafe uint* _allocated;

		internal unsafe LuaAllocTracker()
		{
			// The counter sits in native memory, so its address stays fixed, and starts at 0.
			_allocated = (uint*)NativeMemory.Alloc(sizeof(uint));
			*_allocated = 0;
		}

		public unsafe nuint Allocated
		{
			get
			{
				return *_allocated;
			}
		}

		protected virtual unsafe void Dispose(bool disposing)
		{
			if (disposing) {
				NativeMemory.Free(_allocated);
				// Nulling the pointer makes a repeated Dispose pass null to Free, which does
				// nothing.
				_allocated = null;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
	/// <summary>
	/// Allows for synchronous interjection into another thread.
	/// External LuaInterjector class is here to avoid evaluation of LuaWrapper
	/// when creating the hook delegate.
	/// </summary>
	public partial class LuaInterjector
	{
		public delegate void Interjection(nint L);

		string message;
		Encoding messageEncoding;
		bool cancelled;
		ConcurrentQueue<Interjection> interjections;
		nint L;

		internal LuaHook hookDelegate;

		internal unsafe LuaInterjector(nint L)
		{
			message = null;
			cancelled = false;
			interjections = new ConcurrentQueue<Interjection>();

			this.L = L;
			// Kept in a field so the delegate stays reachable while native code may hold it.
			this.hookDelegate = hook;
		}

		public void Cancel(string message, Encoding messageEncoding)
		{
			this.message = message;
			this.messageEncoding = messageEncoding;
			// The message is stored before the flag is set and the hook enabled.
			cancelled = true;

			LuaWrapper.luaW_enablehook(L);
		}

		public void RevertCancel()
		{
			message = null;
			cancelled = false;
		}

		public void Interject(Interjection interjection)
		{
			// ConcurrentQueue lets other threads enqueue without a lock.
			interjections.Enqueue(interjection);

			LuaWrapper.luaW_enablehook(L);
		}
	}
}
