/*
 * Binds the Lua 5.3 C API and a helper library through P/Invoke. States are passed as plain nint
 * handles, and lua_State and lua_Debug serve only as pointer targets in the callback signatures.
 * luaW_newstate gives native code the address of a LuaAllocTracker counter. luaW_newinterjector
 * registers an interjector's hook for a state, and that hook later runs on whichever thread is
 * executing Lua: either it pushes a cancel message, or it turns the hook off and drains the queued
 * interjections.
 */
using System.Runtime.InteropServices;

namespace Lua
{
	public struct lua_State
	{
	}
	public struct lua_Debug
	{
	}
	public enum LuaHookEventCode
	{
		LUA_HOOKCALL = 0,
		LUA_HOOKRET,
		LUA_HOOKLINE,
		LUA_HOOKCOUNT,
		LUA_HOOKTAILCALL
	}
	public unsafe delegate int LuaCFunction(lua_State* L);
	/// <summary>
	/// The reader returns a pointer to the next block of chunk text and stores its length in sz;
	/// Lua treats a NULL pointer or a zero size as the end of the chunk.
	/// </summary>
	public unsafe delegate sbyte* LuaReader(lua_State* L, void* ud, nuint* sz);
	public unsafe delegate int LuaWriter(lua_State* L, void* p, uint sz, void* ud);
	public unsafe delegate void LuaHook(lua_State* L, lua_Debug* ar);
	public static unsafe class LuaWrapper
	{
		const string lua = "lua5.3";
		const string luaw = "luaw";

		[DllImport(luaw)]
		static extern nint luaW_newstate(uint* allocated);

		public static nint luaW_newstate(out LuaAllocTracker tracker)
		{
			tracker = new LuaAllocTracker();
			// The tracker has to exist before this call because the address of its counter is one
			// of the arguments.
			return luaW_newstate(tracker._allocated);
		}

		[DllImport(luaw)]
		static extern void luaW_presethook(nint L, LuaHook func);

		[DllImport(luaw)]
		public static extern void luaW_enablehook(nint L);

		[DllImport(luaw)]
		internal static extern void luaW_disablehook(nint L);

		public static LuaInterjector luaW_newinterjector(nint L)
		{
			var interjector = new LuaInterjector(L);
			// Passing the stored hookDelegate field keeps the delegate reachable as long as the
			// interjector is, since native code keeps only a function pointer to it.
			luaW_presethook(L, interjector.hookDelegate);
			return interjector;
		}

		[DllImport(lua)]
		public static extern void lua_close(nint L);

		[DllImport(lua)]
		public static extern int lua_load(nint L, LuaReader reader, nint data, string chunkname, string mode);

		[DllImport(lua)]
		public static extern int lua_dump(nint L, LuaWriter writer, nint data, int strip);

		[DllImport(lua)]
		static extern int lua_pcallk(nint L, int nargs, int nresults, int msgh, nint ctx, nint k);

		public static int lua_pcall(nint L, int nargs, int nresults, int msgh)
		{
			// In the C API lua_pcall is a macro over lua_pcallk, so the wrapper calls lua_pcallk
			// with no continuation context and no continuation function.
			return lua_pcallk(L, nargs, nresults, msgh, 0, 0);
		}

		[DllImport(lua)]
		static extern nint lua_tolstring(nint L, int idx, out nuint len);

		public static string lua_tostring(nint L, int idx)
		{
			// lua_tolstring converts a number to a string in place; for example, a pcall result of
			// 3 reads back as "3".
			var s = lua_tolstring(L, idx, out var len);
			return Marshal.PtrToStringUTF8(s, (int)len);
		}

		[DllImport(lua)]
		internal static extern nint lua_pushlstring(nint L, byte[] s, nuint len);
	}
	public partial class LuaInterjector
	{
		unsafe void hook(lua_State* L, lua_Debug* ar)
		{
			if (cancelled) {
				// The message is pushed with its encoded byte length, so "stöp" in UTF-8 goes in
				// as 5 bytes; this branch leaves the hook enabled.
				var bytes = messageEncoding.GetBytes(message);
				LuaWrapper.lua_pushlstring((nint)L, bytes, (nuint)bytes.Length);
				return;
			}
			LuaWrapper.luaW_disablehook(this.L);
			// Draining the queue until TryDequeue fails runs every interjection queued so far, in
			// queue order, on the thread that is executing Lua.
			while (interjections.TryDequeue(out var interjection)) {
				interjection(this.L);
			}
		}
	}
}
