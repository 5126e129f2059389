namespace Examples
{
    static class UIRobotCoreExample
    {
        public static void Run() => throw new System.NotImplementedException();
    }
}
