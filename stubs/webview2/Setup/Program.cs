/*
 * Stand-in for MicrosoftEdgeWebview2Setup.exe. The display engine here is Debian's Chromium, which
 * only the system's package manager installs, so this installs nothing and exits 1 to say so.
 */
System.Console.Error.WriteLine("No display engine was installed: install Debian's chromium package.");
return 1;
