/*
 * xUnit tests drive the wrapper end to end. Each test creates a state, loads a chunk through the
 * shared load helpers, runs or dumps it, checks status codes and stack values, and closes the
 * state. Text chunks become UTF-8 streams, and any stream is loaded through a LuaStreamReader.
 * Cancellation and interjection are triggered from other threads while lua_pcall blocks the test
 * thread.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lua;
using Xunit;

public class LuaTests
{
	static int load(nint L, Stream stream, string mode = "t")
	{
		using (var reader = new LuaStreamReader(stream)) {
			// The "=" prefix makes Lua use "test" verbatim as the chunk name, and the mode "t"
			// default rejects binary chunks.
			return LuaWrapper.lua_load(L, reader.Reader, 0, "=test", mode);
		}
	}

	static int load(nint L, string chunk)
	{
		return load(L, new MemoryStream(Encoding.UTF8.GetBytes(chunk)));
	}

	[Fact]
	public void ReaderLoadsAChunkLongerThanItsBuffer()
	{
		var L = LuaWrapper.luaW_newstate(out var tracker);
		// The 40000-character trailing comment does not change the result of 3, but the whole text
		// still has to pass through the reader.
		Assert.Equal(0, load(L, "return 1 + 2 --" + new string('x', 40000)));
		Assert.Equal(0, LuaWrapper.lua_pcall(L, 0, 1, 0));
		Assert.Equal("3", LuaWrapper.lua_tostring(L, -1));
		// The incomplete expression gives status 3, Lua's syntax error code.
		Assert.Equal(3, load(L, "return 1 +"));
		LuaWrapper.lua_close(L);
	}

	[Fact]
	public void WriterDumpsAFunctionThatLoadsBack()
	{
		var L = LuaWrapper.luaW_newstate(out var tracker);
		var stream = new MemoryStream();
		load(L, "return 'hi ' .. 6 * 7");
		Assert.Equal(0, LuaWrapper.lua_dump(L, new LuaStreamWriter(stream).Writer, 0, 0));
		stream.Position = 0;
		// Mode "b" accepts only binary chunks, so a zero status shows that the dump wrote
		// bytecode; running it evaluates 6 * 7 and concatenates it to give "hi 42".
		Assert.Equal(0, load(L, stream, "b"));
		LuaWrapper.lua_pcall(L, 0, 1, 0);
		Assert.Equal("hi 42", LuaWrapper.lua_tostring(L, -1));
		LuaWrapper.lua_close(L);
	}

	[Fact]
	public void TrackerCountsUntilTheStateCloses()
	{
		var L = LuaWrapper.luaW_newstate(out var tracker);
		var before = tracker.Allocated;
		load(L, "return 1");
		Assert.True(tracker.Allocated > before);
		LuaWrapper.lua_close(L);
		Assert.Equal((nuint)0, tracker.Allocated);
		// The second Dispose checks that disposing an already disposed tracker does not throw.
		tracker.Dispose();
		tracker.Dispose();
	}

	[Fact]
	public void CancelStopsARunningChunkUntilReverted()
	{
		var L = LuaWrapper.luaW_newstate(out var tracker);
		var interjector = LuaWrapper.luaW_newinterjector(L);
		load(L, "while true do end");
		using (new Timer(_ => interjector.Cancel("stöp", Encoding.UTF8), null, 100, Timeout.Infinite)) {
			// Status 2 is Lua's runtime error code, and the cancel message comes back as the error
			// value with its non-ASCII character intact.
			Assert.Equal(2, LuaWrapper.lua_pcall(L, 0, 1, 0));
		}
		Assert.Equal("stöp", LuaWrapper.lua_tostring(L, -1));
		// After RevertCancel the same state runs a new chunk with status 0.
		interjector.RevertCancel();
		load(L, "return 1");
		Assert.Equal(0, LuaWrapper.lua_pcall(L, 0, 1, 0));
		LuaWrapper.lua_close(L);
	}

	[Fact]
	public void InterjectionRunsOnTheScriptsThread()
	{
		var L = LuaWrapper.luaW_newstate(out var tracker);
		var interjector = LuaWrapper.luaW_newinterjector(L);
		var thread = 0;
		load(L, "while true do end");
		// The interjection is queued from a pool thread but runs inside the hook on the thread
		// blocked in lua_pcall, and its Cancel call ends the endless loop.
		Task.Run(() => interjector.Interject(l => {
			thread = Environment.CurrentManagedThreadId;
			interjector.Cancel("done", Encoding.UTF8);
		}));
		Assert.Equal(2, LuaWrapper.lua_pcall(L, 0, 1, 0));
		Assert.Equal(Environment.CurrentManagedThreadId, thread);
		LuaWrapper.lua_close(L);
	}
}
