/* The native half of the Lua wrapper: an allocator that counts the bytes a state holds, and a count
   hook that calls the managed hook kept in the state's extra space. An error that the managed hook
   leaves on the stack is raised here, after it has returned: lua_error is a longjmp, and a longjmp
   across managed frames is unsupported on Linux. */
#include <stdlib.h>
#include <lua.h>

static void *luaW_alloc(void *ud, void *ptr, size_t osize, size_t nsize)
{
	void *p = NULL;
	if (ptr == NULL)
		osize = 0; /* then osize is the type of the new object, not a size */
	if (nsize == 0)
		free(ptr);
	else if ((p = realloc(ptr, nsize)) == NULL)
		return NULL;
	*(unsigned *)ud += nsize - osize;
	return p;
}

lua_State *luaW_newstate(unsigned *allocated)
{
	return lua_newstate(luaW_alloc, allocated);
}

static void luaW_hook(lua_State *L, lua_Debug *ar)
{
	int top = lua_gettop(L);
	(*(lua_Hook *)lua_getextraspace(L))(L, ar);
	if (lua_gettop(L) > top)
		lua_error(L);
}

void luaW_presethook(lua_State *L, lua_Hook func)
{
	*(lua_Hook *)lua_getextraspace(L) = func;
}

void luaW_enablehook(lua_State *L)
{
	lua_sethook(L, luaW_hook, LUA_MASKCOUNT, 1);
}

void luaW_disablehook(lua_State *L)
{
	lua_sethook(L, NULL, 0, 0);
}
