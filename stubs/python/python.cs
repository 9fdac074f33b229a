/*
 * Stand-in for the builder kit's bundled python.exe: replaces itself with the machine's python3
 * (execvp) and hands on its arguments, so the process the launcher watches and kills is the build.
 */
using System;
using System.Runtime.InteropServices;

internal static class Python {
    [DllImport("libc", SetLastError = true)] static extern int execvp(string file, string[] argv);
    static int Main(string[] args) {
        var argv = new string[args.Length + 2];
        argv[0] = "python3"; args.CopyTo(argv, 1);
        execvp("python3", argv);
        Console.Error.WriteLine("Could not start python3 (error " + Marshal.GetLastWin32Error() + ").");
        return 127;
    }
}
