/* Stand-in for the Windows service manager's SetServiceStatus (ADVAPI32.DLL), which Mono lacks
 * on Linux: mono-service runs the agent, so there is no service manager to tell; the call
 * succeeds (a nonzero BOOL), as the agent's OnStart expects. */
int SetServiceStatus(void *hServiceStatus, void *lpServiceStatus)
{
    (void)hServiceStatus;
    (void)lpServiceStatus;
    return 1;
}
