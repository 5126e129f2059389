using System;

namespace ServerPlugins
{
    /// <summary>
    /// The deputy: the WebSocket services and the message loop that records steps.
    /// </summary>
    public partial class DeputyServer
    {
        public static DeputyServer Instance => throw new NotImplementedException();
        public int CurrentDPIScale => throw new NotImplementedException();
        public int RecordStatus => throw new NotImplementedException();
        public string HighLightRect { set => throw new NotImplementedException(); }
        public string Language { set => throw new NotImplementedException(); }
        public void PostMessage(int msg, int wParam, int lParam) => throw new NotImplementedException();
        internal void AppendRecord(RecordMessage msg, bool flag) => throw new NotImplementedException();
        internal void AppendOutputHandler(OutputHandler handler) => throw new NotImplementedException();
        public void OnClick(int x, int y, int sx, int sy) => throw new NotImplementedException();
        public void QuitDirectly(int status, string errorString) => throw new NotImplementedException();
    }
}
