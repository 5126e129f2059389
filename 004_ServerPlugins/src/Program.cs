using System;

namespace ServerPlugins
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args) => throw new NotImplementedException();
    }
}
