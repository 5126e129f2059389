namespace Examples
{
    static class WebBrowserPluginExample
    {
        public static void Run() => throw new System.NotImplementedException();
    }
}
