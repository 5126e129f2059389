using System;

namespace com.talvenor.recorder.core
{
    /// <summary>
    /// One loaded plug-in module: forwards each call (JSON strings in and out) to the plug-in.
    /// A plug-in is a public class with a parameterless constructor, the properties WindowClasses
    /// (string[]: the window classes it serves) and SelectorField, and the methods below by name.
    /// </summary>
    public class PluginModule
    {
        private readonly object _plugin;

        public PluginModule(object plugin)
        {
            _plugin = plugin;
        }

        /// <summary>
        /// Methods are looked up by name alone, so the plug-in must have exactly one public method
        /// of each name. Exceptions thrown by the plug-in arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        private object Call(string method, params object[] args)
        {
            return _plugin.GetType().GetMethod(method).Invoke(_plugin, args);
        }

        /// <summary>
        /// A missing property makes GetProperty return null, and the access then throws.
        /// </summary>
        private object Get(string property)
        {
            return _plugin.GetType().GetProperty(property).GetValue(_plugin);
        }

        public string[] WindowClasses => (string[])Get(nameof(WindowClasses));
        public string SelectorField => (string)Get(nameof(SelectorField));
        /// <summary>
        /// Arguments go in the order the plug-in's parameters must have. Every result is cast, so a
        /// plug-in returning another type throws InvalidCastException.
        /// </summary>
        public string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int startX, int startY) => (string)Call(nameof(ElementCacheIdFromPoint), hWnd, x, y, startX, startY);
        public string ElementCacheIdFromSelector(IntPtr hWnd, string jsonSelector) => (string)Call(nameof(ElementCacheIdFromSelector), hWnd, jsonSelector);
        public string GetRootElementId(IntPtr hWnd) => (string)Call(nameof(GetRootElementId), hWnd);
        public string GetElementNodeName(IntPtr hWnd, string elemId) => (string)Call(nameof(GetElementNodeName), hWnd, elemId);
        public string GetElementSelector(IntPtr hWnd, string elemId) => (string)Call(nameof(GetElementSelector), hWnd, elemId);
        public string GetElementItems(IntPtr hWnd, string elemId) => (string)Call(nameof(GetElementItems), hWnd, elemId);
        public string GetElementValue(IntPtr hWnd, string elemId) => (string)Call(nameof(GetElementValue), hWnd, elemId);
        public string GetRectangleFromElem(IntPtr hWnd, string elemId) => (string)Call(nameof(GetRectangleFromElem), hWnd, elemId);
        /// <summary>
        /// Unboxing needs an actual bool; a null return throws.
        /// </summary>
        public bool IsSameElement(IntPtr hWnd, string elemId1, string elemId2) => (bool)Call(nameof(IsSameElement), hWnd, elemId1, elemId2);
        public string GetElementChildren(IntPtr hWnd, string elemId) => (string)Call(nameof(GetElementChildren), hWnd, elemId);
        public string GetElementParentId(IntPtr hWnd, string elemId) => (string)Call(nameof(GetElementParentId), hWnd, elemId);
        public string GetElementAttributeMap(IntPtr hWnd, string elemId, bool getAll) => (string)Call(nameof(GetElementAttributeMap), hWnd, elemId, getAll);
        public string RebuildSelector(IntPtr hWnd, string elemId, string jsonSelector) => (string)Call(nameof(RebuildSelector), hWnd, elemId, jsonSelector);
    }
}
