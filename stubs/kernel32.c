/* Stand-in for the Windows kernel32.dll on this machine: only CreateJobObject, which Installer's
 * BuildGroup calls. There are no job objects here, so it answers that none could be created
 * (NULL), and BuildGroup falls back to killing the builder alone. */
void *CreateJobObject(void *attributes, const void *name) { return 0; }
