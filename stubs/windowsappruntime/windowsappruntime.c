/*
 * windowsappruntime.c - a plain stand-in for the Windows App SDK runtime library
 * Microsoft.WindowsAppRuntime.dll; NOT the real runtime, which exists only on Windows.
 *
 * The client's module initializer (RalmeRo/src/App/Native/Native.cs) calls
 * WindowsAppRuntime_EnsureIsLoaded before any other code of the client assembly runs. This library
 * exports that one entry point, so the client assembly loads in the client's tests on Linux. The
 * call is made only to load the library: it does nothing and returns 0 (S_OK).
 * Built as Microsoft.WindowsAppRuntime.dll (an ELF shared library) by the Makefile beside this file.
 */
int WindowsAppRuntime_EnsureIsLoaded(void)
{
    return 0;
}
