/*
 * Identifies one desktop UI element as a window handle plus, where needed, an MSAA accessible
 * object inside that window, and answers recording queries about it. The element is found in one
 * of three ways: from a screen point (optionally with a drag start), from a handle and accessible
 * node, or by resolving a JSON selector from a known window. Each constructor fills
 * _currentHandle, _mainWindowHandle, the optional _accObject with its cached _accLocation, and the
 * process name and id. The properties read these fields and branch on _accObject: when it is set,
 * data comes from the accessible tree, otherwise from window handles and UI Automation. Selector
 * writes a "wnd" path and an optional "ctrl" path; the selector constructor, RebuildSelector and
 * Validate resolve such a path again through AAElementFindByIdWrapper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Forms;
using Accessibility;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;



namespace ServerPlugins
{
    /// <summary>
    /// IDisposable because an instance may own a SystemAccessibleObject, which Dispose releases;
    /// the finalizer does not touch it.
    /// </summary>
    class DesktopObject : RecordObject, IDisposable
    {
        //用于记录日志调试
        private const string CLASS_NAME = "DesktopObject";
        /// <summary>
        /// Accessible node for a control inside _currentHandle; null means the element is the
        /// window itself, and most members below branch on this.
        /// </summary>
        private SystemAccessibleObject _accObject;
        /// <summary>
        /// Screen bounds of the element, cached at construction; BoundingRectangleOfScreen returns
        /// it instead of querying again whenever _accObject is set.
        /// </summary>
        private System.Drawing.Rectangle _accLocation;
        /// <summary>
        /// Window that contains the element; with a null _accObject it is the element.
        /// </summary>
        private IntPtr _currentHandle;
        /// <summary>
        /// Top window used for the process lookup, WindowSelector, WindowRegion and as the stop
        /// point when climbing parents.
        /// </summary>
        private IntPtr _mainWindowHandle;
        private string _processName;
        private int _processId;
        /// <summary>
        /// Screen point passed to the point constructor; the other constructors leave _X and _Y at
        /// 0, and (-1,-1) means use the keyboard focus instead of a point.
        /// </summary>
        private int _X;
        private int _Y;
        /// <summary>
        /// Drag start point; a start of (0,0) is read as "no drag".
        /// </summary>
        private int _iStartX;
        private int _iStartY;
        /// <summary>
        /// Dragged rectangle in screen coordinates, or Rect.Empty for a click; the Rect property
        /// reports it relative to the element bounds.
        /// </summary>
        private Rect _regionRect;
        private bool _isDisposed;
        private const string dllPathGlobalHook = "GlobalHook.dll";

        /// <summary>
        /// Entry points exported by GlobalHook.dll; shown callers pass the StringBuilder capacity
        /// as maxSize so the native code knows how much it may write.
        /// </summary>
        [DllImport(dllPathGlobalHook, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "GetWindowExeName")]
        public static extern int GetWindowExeName(IntPtr hWnd, StringBuilder lpszName, int maxSize);

        /// <summary>
        /// ApplicationPath uses this for folder windows and the next one for the desktop, each with
        /// the recorded point.
        /// </summary>
        [DllImport(dllPathGlobalHook, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "ExeFileFromExplorer")]
        public static extern bool ExeFileFromExplorer(IntPtr hTop, int x, int y, StringBuilder exeFile, int maxSize);

        [DllImport(dllPathGlobalHook, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "ExeFileFromDesktop")]
        public static extern bool ExeFileFromDesktop(IntPtr hTop, int x, int y, StringBuilder target, int maxSize);

        [DllImport(dllPathGlobalHook, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "GetLicense")]
        public static extern bool GetLicense(string lis, StringBuilder res, int maxSize);

        /// <summary>
        /// Resolves the element under a screen point, or at the keyboard focus when x and y are
        /// both -1, and picks between the window and accessible-object descriptions by comparing
        /// their bounds.
        /// </summary>
        public DesktopObject(int x, int y, int iStartX = 0, int iStartY = 0)
        {
            _X = x;
            _Y = y;
            _iStartX = iStartX;
            _iStartY = iStartY;

            _regionRect = System.Windows.Rect.Empty;
            // Only a nonzero start point can produce a region, so a drag that truly starts at
            // (0,0) is handled as a click.
            if (_iStartX != 0 || _iStartY != 0)
            {
                // Movement of at most 3 pixels on both axes stays a click; for example x=100,y=100
                // with start (50,60) gives a region from (50,60) to (100,100), 50 by 40, while
                // start (102,101) gives none.
                if (Math.Abs(_X - _iStartX) > 3 || Math.Abs(_Y - _iStartY) > 3)
                {
                    _regionRect = new Rect(new System.Windows.Point(Math.Min(_X, _iStartX), Math.Min(_Y, _iStartY)),
                        new System.Windows.Point(Math.Max(_X, _iStartX), Math.Max(_Y, _iStartY)));
                }
            }

            User32.POINT ptScreen = new User32.POINT(x, y);
            User32.RECT rectBest = new User32.RECT();
            bool bUseMSAA = true;
            // The focus case: take the foreground window and ask its GUI thread which control
            // holds focus.
            if (x == -1 && y == -1)
            {
                _mainWindowHandle = User32.GetForegroundWindow();
                int pid;
                User32.GUITHREADINFO threadInfo = new User32.GUITHREADINFO();
                // GetGUIThreadInfo needs cbSize set to the struct size before the call.
                threadInfo.cbSize = Marshal.SizeOf(threadInfo);
                User32.GetGUIThreadInfo(User32.GetWindowThreadProcessId(_mainWindowHandle, out pid), ref threadInfo);

                IntPtr hWndBest = threadInfo.hwndFocus;

                // A thread with no focused control falls back to the foreground window itself.
                if (hWndBest == IntPtr.Zero)
                    hWndBest = _mainWindowHandle;

                User32.GetWindowRect(hWndBest, ref rectBest);
                _currentHandle = hWndBest;
            }
            else
            {
                IntPtr hWndBest = User32.WindowFromPhysicalPoint(ptScreen.x, ptScreen.y);
                // The rect of the window under the point seeds the best-fit bounds that the
                // enumeration below can only shrink.
                User32.GetWindowRect(hWndBest, ref rectBest);

                //遍历获取该坐标位置子控件句柄，找到最匹配区域 hWndBest
                User32.EnumChildWindows(User32.GetAncestor(hWndBest, 2), (hChild, lParam) =>
                {
                    // Every visible child whose rect contains the point and is no wider and no
                    // taller than the current best replaces it, so the search ends on the smallest
                    // containing control, and on ties the one enumerated later wins.
                    if (User32.IsWindowVisible(hChild))
                    {
                        User32.RECT rx = new User32.RECT();
                        User32.GetWindowRect(hChild, ref rx);
                        //如果坐标在hWnd的控件上，且控件大小小于hWnd则更新
                        if (rx.Contains(ptScreen.x, ptScreen.y) && (rx.Width <= rectBest.Width && rx.Height <= rectBest.Height))
                        {
                            hWndBest = hChild;
                            rectBest = rx;
                        }
                    }
                    return true;
                }, IntPtr.Zero);
                // 窗口被禁用时，改用MSAA按坐标获取窗口
                if ((User32.GetWindowLong(hWndBest, User32.GWL_STYLE) & 0x08000000) == 0x08000000)
                {
                    // When the style bit tested above is set on the chosen window, the window
                    // reported by an accessible hit test at the same point is used instead.
                    hWndBest = SystemAccessibleObject.FromPoint(ptScreen.x, ptScreen.y).Window;
                }

                _currentHandle = hWndBest;
                _mainWindowHandle = User32.GetAncestor(_currentHandle, 3);
                //如果父窗口是顶层窗口，则以其作为主窗口
                IntPtr hWndTop = User32.GetAncestor(_currentHandle, 2);
                // The GetAncestor result of kind 2 replaces the kind 3 one only when they differ
                // and the former is a direct child of the desktop window.
                if (hWndTop != _mainWindowHandle && DesktopUtils.FindChildren(User32.GetDesktopWindow(), "*").Contains(hWndTop))
                {
                    _mainWindowHandle = hWndTop;
                }

            }
            IAccessible pacc = null;
            object child = null;
            int accx, accy, accwidth, accheight;
            // Accessible hit test at the point inside _currentHandle; it returns the node, its
            // child id and its screen rect, which is stored even when no node comes back.
            DesktopUtils.AAElementFromPointWrapper(_currentHandle, ptScreen.x, ptScreen.y, 3, out pacc, out child,
                out accx, out accy, out accwidth, out accheight);

            _accLocation = new System.Drawing.Rectangle(accx, accy, accwidth, accheight);
            SystemAccessibleObject tmpAcc = null;
            if (pacc != null)
            {
                try
                {
                    // A null child id becomes 0; a non-null one must be a boxed int for this cast
                    // to succeed.
                    tmpAcc = new SystemAccessibleObject(pacc, (int)(child ?? 0));
                    //比较MSAA拿到的位置信息和WindowRect拿到的位置，一样就不需要用MSAA的API
                    if (!_accLocation.Equals(new System.Drawing.Rectangle(rectBest.left, rectBest.top, rectBest.Width, rectBest.Height)))
                        bUseMSAA = false;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

            }
            if (!bUseMSAA)
            {
                //起点，终点信息不记录MSAA信息
                bool lastClickValid = false;
                // Climbs accessible parents until a node's location contains the start point or
                // there is no parent; each successful step sets lastClickValid. The test uses
                // iStartX and iStartY as passed, including their default of 0, and the loop is
                // skipped entirely in the focus case.
                SystemAccessibleObject prevAcc = tmpAcc;
                //如果起点不在当前节点内，就继续取其父节点
                while ((x != -1 || y != -1) && (prevAcc != null))
                {
                    SystemAccessibleObject nextAcc = null;
                    try
                    {
                        nextAcc = prevAcc.Parent;
                        if (nextAcc == null)
                        {
                            break;
                        }

                        if (prevAcc.Location.Contains(iStartX, iStartY))
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        break;
                    }

                    lastClickValid = true;
                    prevAcc = nextAcc;
                }

                _accObject = prevAcc;
                // Only after at least one step up is the climbed node compared with the window's
                // client object; a match drops it so the element becomes the window itself.
                if (lastClickValid && _accObject != null)
                {
                    //一些表格的容器获取到的propvalue没有意义
                    try
                    {
                        //判断MSAA 拿到的和窗口 Rect 一样的话就不继续用MSAA 拿
                        using (SystemAccessibleObject client = SystemAccessibleObject.FromWindow(_currentHandle, AccessibleObjectID.OBJID_CLIENT))
                            if (client.QuickEquals(_accObject))
                                _accObject = null;

                    }
                    catch (Exception)
                    {

                        // A failing comparison also drops the accessible node.
                        _accObject = null;
                    }
                    if (_accObject != null)
                    {
                        try
                        {
                            // The climbed node's own location replaces the hit-test rect, so the
                            // cached bounds describe the node actually kept.
                            _accLocation = _accObject.Location;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }
                    }
                }
            }
            else
            {
                // Window branch: the element is a window, and the loop climbs GetParent until the
                // window contains the start point, reaches _mainWindowHandle, or has no parent.
                _accObject = null;

                IntPtr prevWindow = _currentHandle;
                //如果起点不在当前窗口内，且当前窗口不是_mainWindowHandle，就继续取其父窗口
                while ((x != -1 || y != -1) && prevWindow != IntPtr.Zero && prevWindow != _mainWindowHandle)
                {
                    IntPtr nextWindow = User32.GetParent(prevWindow);
                    if (nextWindow == IntPtr.Zero)
                    {
                        break;
                    }

                    User32.RECT prevWindowRect = new User32.RECT();
                    User32.GetWindowRect(prevWindow, ref prevWindowRect);
                    if (prevWindowRect.Contains(iStartX, iStartY))
                    {
                        break;
                    }

                    prevWindow = nextWindow;
                }

                // _currentHandle may end up an ancestor of the window found at the point.
                _currentHandle = prevWindow;
            }

            int processId;
            // Process identity always comes from the main window, not from the control.
            User32.GetWindowThreadProcessId(_mainWindowHandle, out processId);
            _processName = Process.GetProcessById(processId).ProcessName;
            _processId = processId;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Repeat calls do nothing after the first; the finalizer path passes false so it never
        /// calls into the managed accessible object.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // Dispose managed resources.
                    if (_accObject != null)
                    {
                        _accObject.Dispose();
                    }
                    _accObject = null;
                }

                _isDisposed = true;
            }
        }

        ~DesktopObject()
        {
            Dispose(false);
        }

        /// <summary>
        /// A DPI scale other than 100 only attaches a notice to the result; the record is still
        /// built by the base class.
        /// </summary>
        public override bool BuildClickRecord(int command, int config, string captureSavePath, ref JObject result)
        {
            if (AppInBlackList())
            {
                return false;
            }
            if (DeputyServer.Instance.CurrentDPIScale != 100)
            {
                result["NotifyString"] = "desktop,DPINotCorrect";
            }
            return base.BuildClickRecord(command, config, captureSavePath, ref result);
        }

        public override bool BuildRightClickRecord(int command, ref JObject result)
        {
            if (AppInBlackList())
            {
                return false;
            }

            return base.BuildRightClickRecord(command, ref result);
        }

        private bool AppInBlackList()
        {
            return false;
        }

        /// <summary>
        /// Builds the selector JSON: "wnd" holds one node per entry of GetWindowAttrList in reverse
        /// list order, and "ctrl" holds one node per accessible level, also reversed.
        /// </summary>
        public override JObject Selector
        {
            get
            {
                List<JObject> pathNodeList = new List<JObject>();
                List<JObject> uiNodeList = new List<JObject>();
                List<WindowDescription> attrs = DesktopUtils.GetWindowAttrList(_mainWindowHandle, _currentHandle);
                // The last list entry is emitted first and is the only node that carries the
                // process name in "app".
                for (int i = attrs.Count - 1; i >= 0; i--)
                {
                    WindowDescription attr = attrs[i];
                    JObject windowObject = new JObject();
                    if (i == attrs.Count - 1)
                        windowObject["app"] = _processName;

                    // Each key is written only when it has a value, so a node can lack cls, title
                    // or every optional key; cls and title are stored as-is while the other text
                    // keys go through Common.Encode, which the readers undo with Common.Decode.
                    if (!string.IsNullOrEmpty(attr.cls))
                        windowObject["cls"] = attr.cls;

                    if (!string.IsNullOrEmpty(attr.title))
                        windowObject["title"] = attr.title;

                    if (!string.IsNullOrEmpty(attr.ctrlname))
                        windowObject["ctrlname"] = Common.Encode(attr.ctrlname);

                    if (attr.ctrlid > 0)
                        windowObject["ctrlid"] = attr.ctrlid;

                    if (!string.IsNullOrEmpty(attr.aaname))
                        windowObject["aaname"] = Common.Encode(attr.aaname);

                    // An index of 0 is omitted, and readers treat a missing idx as 0.
                    if (attr.index > 0)
                        windowObject["idx"] = attr.index;
                    pathNodeList.Add(windowObject);
                }

                if (_accObject != null)
                {
                    // The control path is built only when an accessible node was kept, so
                    // window-only elements get no "ctrl" key.
                    List<ControlDescription> ctrlAttrs = DesktopUtils.GetControlAttrList(_currentHandle, _accObject);
                    for (int i = ctrlAttrs.Count - 1; i >= 0; i--)
                    {
                        JObject uiObject = new JObject();
                        ControlDescription attr = ctrlAttrs[i];

                        // Role is always written, unlike the optional keys, so Validate can test
                        // the first node's role to tell a control path apart.
                        uiObject["role"] = DesktopUtils.Role2String(attr.role);

                        if (!string.IsNullOrEmpty(attr.autoId))
                            uiObject["aid"] = Common.Encode(attr.autoId);

                        if (!string.IsNullOrEmpty(attr.name))
                            uiObject["name"] = Common.Encode(attr.name);
                        if (attr.index > 0)
                            uiObject["idx"] = attr.index;

                        uiNodeList.Add(uiObject);
                    }
                }

                JObject jSelector = new JObject();
                JArray pathArray = new JArray();
                for (int i = 0; i < pathNodeList.Count; i++)
                {
                    pathArray.Add(pathNodeList[i]);
                }
                jSelector["wnd"] = pathArray;

                // "ctrl" is added only when non-empty; the selector constructor and Validate test
                // for its presence.
                if (uiNodeList.Count > 0)
                {
                    JArray uiArray = new JArray();
                    for (int i = 0; i < uiNodeList.Count; i++)
                    {
                        uiArray.Add(uiNodeList[i]);
                    }
                    jSelector["ctrl"] = uiArray;
                }
                //调试信息
                Console.WriteLine(jSelector);
                return jSelector;
            }
        }

        protected override JObject WindowSelector
        {
            get
            {
                JArray pathArray = new JArray();
                JObject windowObject = new JObject();
                // One node for the main window only, with cls always, title when non-empty, and
                // the process name.
                AutomationElement element = AutomationElement.FromHandle(_mainWindowHandle);
                string className = element.Current.ClassName;
                string title = element.Current.Name;

                windowObject["cls"] = className;
                if (!string.IsNullOrEmpty(title))
                    windowObject["title"] = title;
                windowObject["app"] = _processName;
                pathArray.Add(windowObject);

                JObject jSelector = new JObject();
                jSelector["wnd"] = pathArray;

                return jSelector;
            }
        }

        /// <summary>
        /// Returns the entries of a list-like element as strings, or null when none are found or
        /// any step throws.
        /// </summary>
        protected override JArray Items
        {
            get
            {
                try
                {
                    JArray jArray = new JArray();
                    if (_accObject != null)
                    {
                        string strJson;
                        // With an accessible node, the native helper returns the items as a JSON
                        // array string.
                        DesktopUtils.AAElementGetAllItemsWrapper(_currentHandle, _accObject.IAccessible, _accObject.ChildID, out strJson);
                        // A string of 2 characters or fewer, such as "[]", is not parsed and
                        // leaves the array empty, which ends in a null result.
                        if (!string.IsNullOrEmpty(strJson) && strJson.Length > 2)//此处为了精简JArray.Parse()
                        {
                            jArray = JArray.Parse(strJson);
                        }
                    }
                    else
                    {
                        //转发 RPA1.0的做法，
                        AutomationElement element = AutomationElement.FromHandle(_currentHandle);
                        // Only ListItem elements are collected in the UI Automation branches.
                        System.Windows.Automation.Condition cond = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem);

                        object pattern;
                        // An element that can expand is expanded and collapsed first, then all
                        // ListItem elements in its subtree are read.
                        if (element.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out pattern))
                        {
                            //先把list 下面的所有下拉子节点展开并收起。不论有没有子节点
                            ((ExpandCollapsePattern)pattern).Expand();
                            ((ExpandCollapsePattern)pattern).Collapse();

                            //获取子节点
                            AutomationElementCollection items = element.FindAll(TreeScope.Subtree, cond);
                            for (int i = 0; i < items.Count; i++)
                            {
                                Console.WriteLine(items[i].Current.Name + "," + items[i].Current.ControlType.Id);
                                jArray.Add(items[i].Current.Name);
                            }
                        }

                        //转发RPA2.0的做法
                        if (jArray.Count == 0)
                        {
                            // Second attempt, used only when the first found nothing: read
                            // ListItem children of the element if it is a List, or of its List or
                            // ComboBox parent.
                            AutomationElement parentElement = TreeWalker.ControlViewWalker.GetParent(element);
                            //如果是下拉菜单的话
                            if (element.Current.ControlType == ControlType.List)
                            {
                                AutomationElementCollection items = element.FindAll(TreeScope.Children, cond);
                                for (int i = 0; i < items.Count; i++)
                                {
                                    Console.WriteLine(items[i].Current.Name);
                                    jArray.Add(items[i].Current.Name);
                                }

                            }
                            else if (parentElement != null)
                            {
                                if (parentElement.Current.ControlType == ControlType.List ||
                                    parentElement.Current.ControlType == ControlType.ComboBox)
                                {
                                    AutomationElement listParentElement = parentElement;
                                    // For a ComboBox parent the items are read from its first List
                                    // child; any exception here, including one from a missing
                                    // element, is logged by the catch below and yields null.
                                    if (parentElement.Current.ControlType == ControlType.ComboBox)
                                    {
                                        //当combox处badge target 的时候，是获取combox 父节点兄弟节点，此时才获取的控件类型并不是list
                                        listParentElement = parentElement.FindFirst(TreeScope.Children,
                                            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List));
                                    }
                                    AutomationElementCollection items = listParentElement.FindAll(TreeScope.Children, cond);
                                    for (int i = 0; i < items.Count; i++)
                                    {
                                        Console.WriteLine(items[i].Current.Name);
                                        jArray.Add(items[i].Current.Name);
                                    }
                                }
                            }
                        }
                    }

                    // An empty result becomes null rather than an empty array.
                    if (jArray.Count > 0)
                    {
                        return jArray;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
                return null;
            }
        }

        protected override JObject Point
        {
            get
            {
                JObject jPoint = new JObject();
                // Click point relative to the element's top-left corner; for example _X=500 with
                // bounds starting at x=450 gives x=50.
                Rect screenRect = BoundingRectangleOfScreen;

                jPoint["x"] = _X - (int)screenRect.Left;
                jPoint["y"] = _Y - (int)screenRect.Top;
                return jPoint;
            }
        }

        protected override JObject Rect
        {
            get
            {
                // Without a drag region the whole element is reported as (0,0,width,height).
                Rect screenRect = BoundingRectangleOfScreen;

                int rectX = 0, rectY = 0, rectWidth = (int)screenRect.Width, rectHeight = (int)screenRect.Height;
                if (_regionRect != System.Windows.Rect.Empty)
                {
                    // A drag region is made relative to the element bounds; a region from
                    // (460,300) sized 100 by 40 over bounds at (450,280) gives
                    // x=10,y=20,width=100,height=40.
                    rectX = (int)_regionRect.Left - (int)screenRect.Left;
                    rectY = (int)_regionRect.Top - (int)screenRect.Top;
                    rectWidth = (int)_regionRect.Width;
                    rectHeight = (int)_regionRect.Height;
                }
                return new JObject { ["x"] = rectX, ["y"] = rectY, ["width"] = rectWidth, ["height"] = rectHeight };
            }
        }

        protected override string Content
        {
            get
            {
                try
                {
                    //MSAA 拿到节点信息里获取数据并依次返回
                    if (_accObject != null)
                    {
                        // An accessible node answers with its Value only, with no UI Automation
                        // fallback.
                        return _accObject.Value;
                    }
                    else
                    {
                        // Without an accessible node the window is read through UI Automation in
                        // order: value pattern, then full document text, then Name.
                        AutomationElement automationElement = AutomationElement.FromHandle(_currentHandle);
                        object pattern = null;
                        //UIA Value属性。
                        if (automationElement.TryGetCurrentPattern(ValuePattern.Pattern, out pattern))
                        {
                            return ((ValuePattern)pattern).Current.Value;
                        }
                        //UIAText属性?
                        if (automationElement.TryGetCurrentPattern(TextPattern.Pattern, out pattern))
                        {
                            // GetText with -1 requests the text without a length limit.
                            return ((TextPattern)pattern).DocumentRange.GetText(-1);
                        }
                        //UIA Name属性。
                        return automationElement.Current.Name;
                    }
                }
                catch (ArgumentNullException ex)
                {
                    Console.WriteLine(ex.Message);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                // Any exception makes the content an empty string.
                return "";
            }
        }

        /// <summary>
        /// Get bounding rectangle of object.
        /// </summary>

        public override Rect BoundingRectangleOfScreen
        {
            get
            {
                // With an accessible node the bounds come from _accLocation as cached by the
                // constructor, not from a new query.
                if (_accObject != null)
                {
                    try
                    {
                        Rectangle rect = _accLocation;
                        return new Rect(rect.Left, rect.Top, rect.Width, rect.Height);
                    }
                    catch (Exception)
                    {
                    }
                }

                // Without one, the live window rect of _currentHandle is read on each call.
                User32.RECT rectWindow = new User32.RECT();
                User32.GetWindowRect(_currentHandle, ref rectWindow);
                return new Rect(rectWindow.left, rectWindow.top, rectWindow.Width, rectWindow.Height);
            }
        }

        public override int X
        {
            get
            {
                // Returns the constructor's x; 0 for instances made from a handle or a selector.
                return _X;
            }
        }

        public override int Y
        {
            get
            {
                return _Y;
            }
        }

        public override Rect SelectedRegion
        {
            get
            {
                // Rect.Empty when no drag region was recorded.
                return _regionRect;
            }
        }

        public override string ApplicationPath
        {
            get
            {
                // Reads the main window's class to decide which native helper can locate the item
                // under the recorded point.
                string className = AutomationElement.FromHandle(_mainWindowHandle).Current.ClassName;
                string strpath = "";
                // Explorer windows resolve to the item under the point: CabinetWClass through the
                // folder helper, Progman and WorkerW through the desktop helper, each with a
                // 256-character buffer.
                if (_processName == "explorer")
                {
                    if (className == "CabinetWClass")
                    {
                        StringBuilder path = new StringBuilder(256);
                        ExeFileFromExplorer(_mainWindowHandle, _X, _Y, path, 256);
                        strpath = path.ToString();
                    }

                    if (className == "Progman" || className == "WorkerW")
                    {
                        StringBuilder path = new StringBuilder(256);
                        ExeFileFromDesktop(_mainWindowHandle, _X, _Y, path, 256);
                        strpath = path.ToString();
                    }

                    // When neither helper yields a path, explorer.exe is returned.
                    if (string.IsNullOrEmpty(strpath))
                    {
                        strpath = "explorer.exe";
                    }

                }
                else
                {
                    // Other processes use GetProcessFilePath with the handle of the main window's
                    // process.
                    int pid;
                    User32.GetWindowThreadProcessId(_mainWindowHandle, out pid);

                    StringBuilder path = new StringBuilder();
                    using (Process process = Process.GetProcessById(pid))
                        GetProcessFilePath(process.Handle, path);

                    strpath = path.ToString();
                }

                return strpath;
            }
        }

        public override Rect WindowRegion
        {
            get
            {
                // Live screen rect of the main window, converted from edges to width and height.
                User32.RECT r = new User32.RECT();
                User32.GetWindowRect(_mainWindowHandle, ref r);
                return new Rect(r.left, r.top, r.right - r.left, r.bottom - r.top);
            }
        }

        public override IntPtr WindowHandle
        {
            get
            {
                return _mainWindowHandle;
            }
        }

        public DesktopObject(IntPtr hWnd, SystemAccessibleObject acc = null)
        {
            // A zero handle with no accessible node stands for the desktop root; it returns before
            // the process lookup, leaving _processName null and _processId 0.
            if (hWnd == IntPtr.Zero && acc == null)
            {
                _regionRect = System.Windows.Rect.Empty;
                _currentHandle = User32.GetDesktopWindow();
                _mainWindowHandle = _currentHandle;
                _accObject = null;
                return;
            }
            _regionRect = System.Windows.Rect.Empty;
            _currentHandle = hWnd;

            // Same main-window choice as in the point constructor.
            _mainWindowHandle = User32.GetAncestor(_currentHandle, 3);
            IntPtr hWndTop = User32.GetAncestor(_currentHandle, 2);
            if (hWndTop != _mainWindowHandle && DesktopUtils.FindChildren(User32.GetDesktopWindow(), "*").Contains(hWndTop))
            {
                _mainWindowHandle = hWndTop;
            }


            // The node is taken as given; a failed location read leaves _accLocation as an empty
            // rectangle.
            _accObject = acc;
            if (_accObject != null)
            {
                try
                {
                    _accLocation = _accObject.Location;
                }
                catch (Exception)
                {
                }
            }

            int processId;
            User32.GetWindowThreadProcessId(_mainWindowHandle, out processId);
            _processName = Process.GetProcessById(processId).ProcessName;
            _processId = processId;
        }

        public DesktopObject(IntPtr hWnd, JObject jSelector)
        {
            // Resolves a stored selector inside a window already chosen by the caller; only the
            // "ctrl" part is read here.
            _regionRect = System.Windows.Rect.Empty;
            _currentHandle = hWnd;

            _mainWindowHandle = User32.GetAncestor(_currentHandle, 3);
            IntPtr hWndTop = User32.GetAncestor(_currentHandle, 2);
            if (hWndTop != _mainWindowHandle && DesktopUtils.FindChildren(User32.GetDesktopWindow(), "*").Contains(hWndTop))
            {
                _mainWindowHandle = hWndTop;
            }

            if (jSelector["ctrl"] != null)
            {
                JArray ctrlNodeArray = jSelector.Value<JArray>("ctrl");
                IAccessible prevChild = null;
                object childId = null;
                Rectangle accRect = Rectangle.Empty;

                // Each ctrl node is searched under the node found for the previous one, starting
                // from the window itself when prevChild is null.
                for (int i = 0; i < ctrlNodeArray.Count; i++)
                {
                    object role = DesktopUtils.String2Role((string)ctrlNodeArray[i]["role"]);
                    string autoId = Common.Decode((string)ctrlNodeArray[i]["aid"]);
                    string name = Common.Decode((string)ctrlNodeArray[i]["name"]);
                    string text = (string)ctrlNodeArray[i]["text"];
                    // A missing idx counts as 0, matching Selector, which omits it at 0.
                    int index = (int)(ctrlNodeArray[i]["idx"] ?? 0);
                    IAccessible acc = null;
                    object child = null;

                    int accx, accy, accwidth, accheight;
                    DesktopUtils.AAElementFindByIdWrapper(_currentHandle, prevChild, role, autoId, name, text, index,
                        out acc, out child, out accx, out accy, out accwidth, out accheight);

                    if (acc != null)
                    {
                        prevChild = acc;
                        childId = child;
                        accRect = new Rectangle(accx, accy, accwidth, accheight);
                    }
                    else
                    {
                        // Any unresolved level aborts construction with an exception.
                        throw new Exception("Not found");
                    }
                }

                if (prevChild != null)
                {
                    // childId comes from the last successful step and must be a boxed int for the
                    // cast.
                    _accObject = new SystemAccessibleObject(prevChild, (int)childId);
                    _accLocation = accRect;
                }
            }

            int processId;
            User32.GetWindowThreadProcessId(_mainWindowHandle, out processId);
            _processName = Process.GetProcessById(processId).ProcessName;
            _processId = processId;
        }

        public override bool Equals(object obj)
        {
            // Two elements are equal when they share a window and either both lack an accessible
            // node or their nodes match by QuickEquals.
            if (obj == null)
            {
                return false;
            }

            DesktopObject other = obj as DesktopObject;
            if (other == null)
            {
                return false;
            }

            if (_currentHandle != other._currentHandle)
            {
                return false;
            }

            if (_accObject == null)
            {
                return other._accObject == null;
            }

            return _accObject.QuickEquals(other._accObject);
        }

        public override int GetHashCode()
        {
            // The handle alone for window elements; otherwise it is XORed with the accessible
            // node's hash.
            return _accObject == null ? (int)_currentHandle : (int)_currentHandle ^ _accObject.GetHashCode();
        }

        public override string NodeName
        {
            get
            {
                // Label for a tree view: "Desktop" for the root, role plus name for accessible
                // nodes, and process or class plus title for windows.
                if (_currentHandle == User32.GetDesktopWindow())
                    return "Desktop";

                if (_accObject != null)
                {
                    try
                    {
                        return DesktopUtils.Role2String(_accObject.Role) + " " + ShortString(_accObject.Name);
                    }
                    catch (Exception)
                    {
                    }

                    // Reached when reading the role or name throws.
                    return "unknow";
                }
                else
                {
                    AutomationElement element = AutomationElement.FromHandle(_currentHandle);
                    // The main window is labelled with its process name rather than its class.
                    if (_currentHandle == _mainWindowHandle)
                        return _processName + " " + ShortString(element.Current.Name);
                    return element.Current.ClassName + " " + ShortString(element.Current.Name);
                }
            }
        }

        public override string NodeType
        {
            get
            {
                return "desktop";
            }
        }

        public override IntPtr NodeHandle
        {
            get
            {
                return _currentHandle;
            }
        }

        public override List<RecordObject> Children
        {
            get
            {
                List<RecordObject> childrenNode = new List<RecordObject>();
                // Window elements list child windows first and fall back to accessible children
                // only when there are none.
                if (_accObject == null)
                {
                    List<IntPtr> hWnds = new List<IntPtr>();

                    // The desktop root lists visible top-level windows instead of child windows.
                    if (_currentHandle == User32.GetDesktopWindow())
                    {
                        User32.EnumDesktopWindows(IntPtr.Zero, ((hWndDesk, lParam) =>
                        {
                            if (User32.IsWindowVisible(hWndDesk))
                            {
                                hWnds.Add(hWndDesk);
                            }
                            return true;
                        }),
                            IntPtr.Zero);
                    }
                    else
                    {
                        hWnds.AddRange(DesktopUtils.FindChildren(_currentHandle));
                    }

                    if (hWnds.Count > 0)
                    {
                        foreach (var h in hWnds)
                        {
                            // Each child is a new DesktopObject that the caller receives and can
                            // dispose.
                            childrenNode.Add(new DesktopObject(h));
                        }
                        return childrenNode;
                    }

                    //拿不到的话就按MSAA 去获取了
                    foreach (var n in SystemAccessibleObject.FromWindow(_currentHandle, AccessibleObjectID.OBJID_WINDOW).Children)
                    {
                        // Accessible children keep the same window handle, so they differ from
                        // this element only in the node.
                        childrenNode.Add(new DesktopObject(_currentHandle, n));
                    }
                }
                else
                {
                    // An accessible node's children stay within the same window handle.
                    foreach (var n in _accObject.Children)
                    {
                        childrenNode.Add(new DesktopObject(_currentHandle, n));
                    }
                }

                return childrenNode;
            }
        }

        public override List<RecordObject> Ancestors
        {
            get
            {
                List<RecordObject> ancestorNode = new List<RecordObject>();
                // One budget of 50 loop checks is shared by both climbs below, so a long
                // accessible chain leaves fewer steps for the window chain.
                int maxEpoch = 50;

                // Order is nearest first: this element, its accessible parents, then the window
                // element and its window parents.
                SystemAccessibleObject prevAcc = _accObject;

                //MSAA 方式拿取所有节点
                if (_accObject != null)
                {
                    try
                    {
                        // this is added only when an accessible node exists; otherwise the window
                        // object added below stands for the element.
                        ancestorNode.Add(this);

                        while (prevAcc != null && maxEpoch-- > 0)
                        {
                            SystemAccessibleObject nextAcc = null;
                            try
                            {
                                nextAcc = prevAcc.Parent;
                            }
                            catch (Exception)
                            {
                                break;
                            }

                            // The accessible climb stops at a parent in another window, a parent
                            // with no object, or the role marked below.
                            if (nextAcc == null ||
                                prevAcc.Window != nextAcc.Window ||
                                nextAcc.RoleIndex == 10)        //10 is ROLE_SYSTEM_CLIENT
                            {
                                break;
                            }

                            ancestorNode.Add(new DesktopObject(_currentHandle, nextAcc));

                            prevAcc = nextAcc;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                
                //排除使用MSAA 方式获取出错，添加使用句柄的方式添加兄弟节点srcObj
                try
                {
                    // A new window-only element for the same handle is always added, so window
                    // ancestors follow even when the accessible climb failed.
                    ancestorNode.Add(new DesktopObject(_currentHandle, (SystemAccessibleObject)null));

                    //添加句柄方式获取父节点
                    IntPtr prevHWnd = _currentHandle;
                    while (maxEpoch-- > 0)
                    {
                        IntPtr nextHWnd = User32.GetParent(prevHWnd);
                        // Stops at no parent or the desktop window, or after adding the main
                        // window, since the check on prevHWnd comes after it was added.
                        if (nextHWnd == IntPtr.Zero || nextHWnd == User32.GetDesktopWindow() || prevHWnd == _mainWindowHandle)
                        {
                            break;
                        }

                        ancestorNode.Add(new DesktopObject(nextHWnd, (SystemAccessibleObject)null));
                        prevHWnd = nextHWnd;
                    }
                }
                catch (Exception)
                {
                }


                // Any exception keeps whatever ancestors were collected up to that point.
                return ancestorNode;
            }
        }

        public override JObject GetAttributeMap(bool bGetAll)
        {
            JObject jAttrObject = new JObject();
            // Accessible elements report only role, aid, name and text, unencoded, and return
            // before the bGetAll extras.
            if (_accObject != null)
            {
                object role;
                string autoId, name, text;
                int index = 0;
                DesktopUtils.AAElementGetIdWrapper(_currentHandle, null, _accObject.IAccessible, _accObject.ChildID, 0,
                    out role, out autoId, out name, out text, out index);

                jAttrObject.Add("role", DesktopUtils.Role2String(role));
                if (!string.IsNullOrEmpty(autoId))
                    jAttrObject.Add("aid", autoId);
                if (!string.IsNullOrEmpty(name))
                    jAttrObject.Add("name", name);
                if (!string.IsNullOrEmpty(text))
                    jAttrObject.Add("text", text);
                return jAttrObject;
            }

            // Window elements report class, title, automation id, dialog control id, and the
            // accessible client name when there is one.
            AutomationElement element = AutomationElement.FromHandle(_currentHandle);
            jAttrObject.Add("cls", element.Current.ClassName);
            if (!string.IsNullOrEmpty(element.Current.Name))
                jAttrObject.Add("title", element.Current.Name);
            if (!string.IsNullOrEmpty(element.Current.AutomationId))
                jAttrObject.Add("ctrlname", element.Current.AutomationId);

            //获取该句柄的ID号
            int dlgCtrlId = User32.GetDlgCtrlID(_currentHandle);
            // Only positive control ids are written, as in Selector.
            if (dlgCtrlId > 0)
                jAttrObject.Add("ctrlid", dlgCtrlId);

            //尝试获取MSAA 的name 属性，很多时候比title 准
            try
            {
                using (var windowAcc = SystemAccessibleObject.FromWindow(_currentHandle, AccessibleObjectID.OBJID_CLIENT))
                {
                    if (windowAcc != null && !string.IsNullOrEmpty(windowAcc.Name))
                        jAttrObject.Add("aaname", windowAcc.Name);
                }
            }
            catch (Exception)
            {
            }

            // The extras hold raw handle and style values in lowercase hex, for example a handle
            // of 6699 becomes "0x1a2b".
            if (bGetAll)
            {
                jAttrObject.Add("handle", "0x" + Convert.ToString((int)_currentHandle, 16));
                jAttrObject.Add("app", _processName);
                jAttrObject.Add("app_path", ApplicationPath);
                jAttrObject.Add("style", "0x" + Convert.ToString(User32.GetWindowLong(_currentHandle, User32.GWL_STYLE), 16));
                jAttrObject.Add("exstyle", "0x" + Convert.ToString(User32.GetWindowLong(_currentHandle, User32.GWL_EXSTYLE), 16));
                jAttrObject.Add("pid", _processId);
                if (_accObject != null)
                {
                    try
                    {
                        jAttrObject.Add("aastate", _accObject.StateString);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return jAttrObject;
        }

        /// <summary>
        /// Fills in the idx of the last selector node so that it points at this element, and
        /// returns the selector, or null when the element cannot be placed.
        /// </summary>
        public override JObject RebuildSelector(JObject jSelector)
        {
            //没有SystemAccessibleObject对象通过pid句柄拿属性信息
            JObject wndObject = new JObject();
            IntPtr topHwnd = IntPtr.Zero;

            JArray wndArr = (JArray)jSelector["wnd"];
            // Window elements: the parent is found by matching every wnd node except the last.
            if (_accObject == null)
            {
                // A single-node path has no parent to search under and is returned unchanged.
                if (wndArr.Count <= 1)
                {
                    return jSelector;
                }

                wndObject["wnd"] = new JArray(wndArr.TakeWhile((n, index) => index < wndArr.Count - 1));
                topHwnd = PluginManager.MatchWindow(wndObject);

                string className = (string)wndArr[wndArr.Count - 1]["cls"];
                string title = (string)wndArr[wndArr.Count - 1]["title"];
                // The current handle's position among the parent's matching direct children
                // becomes the index; when it is not there, matching descendants are appended to
                // the list and searched.
                List<IntPtr> hWnds = DesktopUtils.FindChildren(topHwnd, className, title);
                int index = hWnds.IndexOf(_currentHandle);
                if (index < 0)
                {
                    hWnds.AddRange(DesktopUtils.FindDescendants(topHwnd, className, title));
                    index = hWnds.IndexOf(_currentHandle);
                }

                // A window that is no direct child is ranked after the direct children, among the
                // descendants. idx 0 is written here, unlike in Selector.
                if (index >= 0)
                {
                    ((JObject)((JArray)jSelector["wnd"])[wndArr.Count - 1])["idx"] = index;
                    return jSelector;
                }
            }
            else//有SystemAccessibleObject对象拿ctrl信息
            {
                // Accessible elements: the whole wnd path gives the window, and every ctrl node
                // except the last is resolved in turn to reach the parent node.
                wndObject["wnd"] = wndArr;
                topHwnd = PluginManager.MatchWindow(wndObject);

                JArray ctrlArr = (JArray)jSelector["ctrl"];
                IAccessible prevChild = null;
                if (ctrlArr.Count > 1)
                {
                    Rectangle keepViewRect = Rectangle.Empty;
                    for (int i = 0; i < ctrlArr.Count - 1; i++)
                    {
                        object role = DesktopUtils.String2Role((string)ctrlArr[i]["role"]);
                        string autoId = Common.Decode((string)ctrlArr[i]["aid"]);
                        string name = Common.Decode((string)ctrlArr[i]["name"]);
                        string text = (string)ctrlArr[i]["text"];
                        int index = (int)(ctrlArr[i]["idx"] ?? 0);
                        IAccessible acc = null;
                        object child = null;

                        int accx, accy, accwidth, accheight;
                        DesktopUtils.AAElementFindByIdWrapper(topHwnd, prevChild, role, autoId, name, text, index,
                            out acc, out child, out accx, out accy, out accwidth, out accheight);

                        if (acc != null)
                        {
                            prevChild = acc;
                            keepViewRect = new Rectangle(accx, accy, accwidth, accheight);
                        }
                        else
                        {
                            // An unresolved intermediate node makes the rebuild fail with null.
                            return null;
                        }
                    }
                }

                object lastRole = DesktopUtils.String2Role((string)ctrlArr[ctrlArr.Count - 1]["role"]);
                string lastAutoId = Common.Decode((string)ctrlArr[ctrlArr.Count - 1]["aid"]);
                string lastName = Common.Decode((string)ctrlArr[ctrlArr.Count - 1]["name"]);
                string lastText = (string)ctrlArr[ctrlArr.Count - 1]["text"];

                // The native helper reports the index of this element among the matches of the
                // last node's attributes under prevChild; a negative value leaves the selector
                // unchanged and the method returns null.
                int lastIndex = -1;
                DesktopUtils.AAElementGetIndexWrapper(topHwnd, prevChild, _accObject.IAccessible, _accObject.ChildID,
                    lastRole, lastAutoId, lastName, lastText, out lastIndex);

                if (lastIndex >= 0)
                {
                    ((JObject)((JArray)jSelector["ctrl"])[ctrlArr.Count - 1])["idx"] = lastIndex;
                    return jSelector;
                }
            }

            return null;
        }

        /// <summary>
        /// 验证当前节点是否选中
        /// </summary>
        /// <param name="jSelector"></param>
        /// <returns></returns>
        public override bool Validate(JObject jSelector)
        {
            // The selector must resolve to this exact window; otherwise it does not select this
            // element.
            var hwnd = PluginManager.MatchWindow(jSelector);
            if (hwnd == IntPtr.Zero || hwnd!=_currentHandle)
                return false;
            if (jSelector["ctrl"] != null)
            {
                JArray ctrlNodeArray = jSelector.Value<JArray>("ctrl");

                // A ctrl path whose first node has a role is resolved level by level from the
                // matched window, and a missing level fails validation.
                if (ctrlNodeArray[0]["role"] != null)
                {
                    IAccessible prevChild = null;
                    Rectangle accRect = Rectangle.Empty;

                    for (int i = 0; i < ctrlNodeArray.Count; i++)
                    {
                        object role = DesktopUtils.String2Role((string)ctrlNodeArray[i]["role"]);
                        string autoId = Common.Decode((string)ctrlNodeArray[i]["aid"]);
                        string name = Common.Decode((string)ctrlNodeArray[i]["name"]);
                        string text = (string)ctrlNodeArray[i]["text"];
                        int index = (int)(ctrlNodeArray[i]["idx"] ?? 0);
                        IAccessible acc = null;
                        object child = null;

                        int accx, accy, accwidth, accheight;
                        DesktopUtils.AAElementFindByIdWrapper(hwnd, prevChild, role, autoId, name, text, index,
                            out acc, out child, out accx, out accy, out accwidth, out accheight);

                        if (acc != null)
                        {
                            prevChild = acc;
                            accRect = new Rectangle(accx, accy, accwidth, accheight);
                        }
                        else
                        {
                            return false;
                        }
                    }

                    if (prevChild != null)
                    {
                        // Success needs the last found rect to equal this element's bounds
                        // exactly; for example (10,20,100,30) must match (10,20,100,30).
                        return BoundingRectangleOfScreen.Equals(new Rect(accRect.Left, accRect.Top, accRect.Width, accRect.Height));
                    }

                    return false;
                }
            }
            // Without a ctrl path, or when its first node lacks a role, the window match alone
            // passes.
            return true;
        }
    }
}
