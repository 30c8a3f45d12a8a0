/*
 * combase.c - a plain stand-in for the Windows COM base library as the WinRT projection loads it
 * (api-ms-win-core-com-l1-1-0.dll); NOT COM, which exists only on Windows.
 *
 * The first WinRT activation in the client (Strings' ResourceLoader) starts the projection's
 * module, which calls CoIncrementMTAUsage. Here there is no COM apartment to join, and this says
 * so: it returns CO_E_NOTINITIALIZED, the projection raises a COMException, and the client takes
 * the path it has for a missing resource loader (Strings then gives each key's fallback text).
 * The module's finalizer still gives its (never taken) usage back: CoDecrementMTAUsage does nothing.
 * Built as api-ms-win-core-com-l1-1-0.dll (an ELF shared library) by the Makefile beside this file.
 */
int CoIncrementMTAUsage(void **cookie)
{
    (void)cookie;
    return (int)0x800401F0; /* CO_E_NOTINITIALIZED */
}

int CoDecrementMTAUsage(void *cookie)
{
    (void)cookie;
    return 0;
}
