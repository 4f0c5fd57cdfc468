/* Stand-in for HDMCom.DLL and HDM11Com.DLL, the maker's native libraries that talk to the
 * HDGUARD clients over multicast; they can't be had. Built into both names by stubs/Stubs.csproj.
 * The init functions keep the callback that HDMService hands in and report success; as no client
 * is reached, the callback is never called. */
typedef void (*ClientMCB)(void *inClientData, int inDataLength);

static ClientMCB theClientMCB = 0;
static ClientMCB theHDG9ClientMCB = 0;

unsigned int HDMMulticastServerInit(ClientMCB inCallback)
{
    theClientMCB = inCallback;
    return 0;
}

unsigned int HDMMulticastServerFree(void)
{
    if (theClientMCB == 0)
    {
        return 0x120; /* nothing was started */
    }
    theClientMCB = 0;
    return 0;
}

unsigned int HDM9MulticastServerInit(ClientMCB inCallback)
{
    theHDG9ClientMCB = inCallback;
    return 0;
}
