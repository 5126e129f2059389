using System;

namespace com.talvenor.recorder.core
{
    /// <summary>
    /// One loaded plug-in module: forwards each call (JSON strings in and out) to the plug-in.
    /// </summary>
    public class PluginModule
    {
        public string SelectorField => throw new NotImplementedException();
        public string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int startX, int startY) => throw new NotImplementedException();
        public string ElementCacheIdFromSelector(IntPtr hWnd, string jsonSelector) => throw new NotImplementedException();
        public string GetRootElementId(IntPtr hWnd) => throw new NotImplementedException();
        public string GetElementNodeName(IntPtr hWnd, string elemId) => throw new NotImplementedException();
        public string GetElementSelector(IntPtr hWnd, string elemId) => throw new NotImplementedException();
        public string GetElementItems(IntPtr hWnd, string elemId) => throw new NotImplementedException();
        public string GetElementValue(IntPtr hWnd, string elemId) => throw new NotImplementedException();
        public string GetRectangleFromElem(IntPtr hWnd, string elemId) => throw new NotImplementedException();
        public bool IsSameElement(IntPtr hWnd, string elemId1, string elemId2) => throw new NotImplementedException();
        public string GetElementChildren(IntPtr hWnd, string elemId) => throw new NotImplementedException();
        public string GetElementParentId(IntPtr hWnd, string elemId) => throw new NotImplementedException();
        public string GetElementAttributeMap(IntPtr hWnd, string elemId, bool getAll) => throw new NotImplementedException();
        public string RebuildSelector(IntPtr hWnd, string elemId, string jsonSelector) => throw new NotImplementedException();
    }
}
