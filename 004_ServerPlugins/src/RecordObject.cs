using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    /// <summary>
    /// A recorded node: a window, an element inside it, a page element or a plug-in element.
    /// </summary>
    abstract class RecordObject
    {
        public virtual bool BuildClickRecord(int command, int config, string captureSavePath, ref JObject result) => throw new NotImplementedException();
        public virtual bool BuildRightClickRecord(int command, ref JObject result) => throw new NotImplementedException();

        public abstract JObject Selector { get; }
        protected abstract JObject WindowSelector { get; }
        protected abstract JArray Items { get; }
        protected abstract JObject Point { get; }
        protected abstract JObject Rect { get; }
        protected abstract string Content { get; }
        public abstract Rect BoundingRectangleOfScreen { get; }
        public abstract int X { get; }
        public abstract int Y { get; }
        public abstract Rect SelectedRegion { get; }
        public abstract string ApplicationPath { get; }
        public abstract Rect WindowRegion { get; }
        public abstract IntPtr WindowHandle { get; }
        public abstract string NodeName { get; }
        public abstract string NodeType { get; }
        public abstract IntPtr NodeHandle { get; }
        public abstract List<RecordObject> Children { get; }
        public abstract List<RecordObject> Ancestors { get; }
        public abstract JObject GetAttributeMap(bool bGetAll);
        public abstract JObject RebuildSelector(JObject jSelector);
        public abstract bool Validate(JObject jSelector);

        protected static void GetProcessFilePath(IntPtr hProcess, StringBuilder path) => throw new NotImplementedException();
        protected static string ShortString(string s) => throw new NotImplementedException();
    }
}
