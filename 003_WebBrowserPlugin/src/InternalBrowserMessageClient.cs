using System;
using Newtonsoft.Json.Linq;

namespace WebBrowserPlugin
{
    /// <summary>
    /// Speaks to the bundled browser over its DevTools endpoint.
    /// </summary>
    class InternalBrowserMessageClient
    {
        public bool IsBrowserRunning() => throw new NotImplementedException();
        public bool Connect(int timeoutMs) => throw new NotImplementedException();
        public int GetActiveTab() => throw new NotImplementedException();
        public JArray QueryTab(string url, string title) => throw new NotImplementedException();
        public int GetWindowId(int tabId) => throw new NotImplementedException();
        public void SetWindowFocused(int winId) => throw new NotImplementedException();
        public void ActiveTab(int tabId) => throw new NotImplementedException();
        public void CloseTab(int tabId) => throw new NotImplementedException();
        public void SetWindowState(int winId, string state) => throw new NotImplementedException();
        public void SetWindowSize(int winId, int width, int height) => throw new NotImplementedException();
        public void Navigation(int tabId, string url) => throw new NotImplementedException();
        public int Navigation(string action, int tabId) => throw new NotImplementedException();
        public string GetElementId(int tabId, string tagName, JToken attrMap, int index) => throw new NotImplementedException();
        public string GetRootDocment(int tabId) => throw new NotImplementedException();
        public string GetElementAttr(int tabId, string elementId, string attr) => throw new NotImplementedException();
        public void SetElementAttr(int tabId, string elementId, string attr, string value) => throw new NotImplementedException();
        public JToken ExecuteScript(int tabId, string elementId, string script, string input) => throw new NotImplementedException();
    }
}
