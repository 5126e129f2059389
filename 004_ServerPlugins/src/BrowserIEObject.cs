using System;
using System.Collections.Generic;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    /// <summary>
    /// A record object over an Internet Explorer page's DOM.
    /// </summary>
    class BrowserIEObject : RecordObject
    {
        public BrowserIEObject(int x, int y, int iStartX = 0, int iStartY = 0) => throw new NotImplementedException();
        public BrowserIEObject(IntPtr hWnd, string custId) => throw new NotImplementedException();
        public BrowserIEObject(IntPtr hWnd, JObject jSelector) => throw new NotImplementedException();
        public override JObject Selector => throw new NotImplementedException();
        protected override JObject WindowSelector => throw new NotImplementedException();
        protected override JArray Items => throw new NotImplementedException();
        protected override JObject Point => throw new NotImplementedException();
        protected override JObject Rect => throw new NotImplementedException();
        protected override string Content => throw new NotImplementedException();
        public override Rect BoundingRectangleOfScreen => throw new NotImplementedException();
        public override int X => throw new NotImplementedException();
        public override int Y => throw new NotImplementedException();
        public override Rect SelectedRegion => throw new NotImplementedException();
        public override string ApplicationPath => throw new NotImplementedException();
        public override Rect WindowRegion => throw new NotImplementedException();
        public override IntPtr WindowHandle => throw new NotImplementedException();
        public override string NodeName => throw new NotImplementedException();
        public override string NodeType => throw new NotImplementedException();
        public override IntPtr NodeHandle => throw new NotImplementedException();
        public override List<RecordObject> Children => throw new NotImplementedException();
        public override List<RecordObject> Ancestors => throw new NotImplementedException();
        public override JObject GetAttributeMap(bool bGetAll) => throw new NotImplementedException();
        public override JObject RebuildSelector(JObject jSelector) => throw new NotImplementedException();
        public override bool Validate(JObject jSelector) => throw new NotImplementedException();
    }
}
