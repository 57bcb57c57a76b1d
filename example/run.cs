/*
 * Runs the Lua file named in the first argument under a two-second cancel timer, first dumping its
 * compiled form to the second argument if one is given, then prints the status, the top stack
 * value and the Allocated count.
 */
#:project ../src/Lua.csproj
using System.Text;
using Lua;

var L = LuaWrapper.luaW_newstate(out var tracker);
var interjector = LuaWrapper.luaW_newinterjector(L);
int status;
using (var file = File.OpenRead(args[0]))
using (var reader = new LuaStreamReader(file)) {
	status = LuaWrapper.lua_load(L, reader.Reader, 0, "@" + args[0], null);
}
if (status == 0 && args.Length > 1) {
	using (var file = File.Create(args[1])) {
		LuaWrapper.lua_dump(L, new LuaStreamWriter(file).Writer, 0, 0);
	}
}
if (status == 0) {
	using (new Timer(_ => interjector.Cancel("timed out", Encoding.UTF8), null, 2000, Timeout.Infinite)) {
		status = LuaWrapper.lua_pcall(L, 0, 1, 0);
	}
}
// After a failed load or call, the top of the stack holds the error message, so this line prints
// it.
Console.WriteLine($"{status} {LuaWrapper.lua_tostring(L, -1)} {tracker.Allocated}");
LuaWrapper.lua_close(L);
