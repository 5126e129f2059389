using System;

/// <summary>Debug and error log of the parts, written to the console's error stream.</summary>
public class Logger
{
    private static readonly Logger _instance = new Logger();

    public static Logger Instance => _instance;

    public void D(string tag, string message)
    {
        Console.Error.WriteLine("D/{0}: {1}", tag, message);
    }

    public void E(string tag, string message)
    {
        Console.Error.WriteLine("E/{0}: {1}", tag, message);
    }
}
