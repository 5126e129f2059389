// Stand-in for kernel32.dll: the members the project calls.
using System;

public static class Kernel32
{
#pragma warning disable CS0618
    public static int GetCurrentThreadId() => AppDomain.GetCurrentThreadId();
#pragma warning restore CS0618
}
