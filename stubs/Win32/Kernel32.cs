// Stand-in for kernel32.dll: the members the project calls.
using System;

public static class Kernel32
{
    public static int GetCurrentThreadId() => throw new NotImplementedException();
}
