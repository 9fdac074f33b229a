/* Stand-in for the Windows user32.dll on this machine: only SetProcessDPIAware, which Launcher.Main
 * calls. There is no per-process DPI setting here, so it reports success. */
int SetProcessDPIAware(void) { return 1; }
