using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Point = System.Windows.Point;

namespace UIRobotCore
{
    /// <summary>
    /// UI element, simulate user use and operate UI control.
    /// </summary>
    class UIRobotElement : IUIRobotElement, IDisposable
	{
        private const string CLASS_NAME = "UIRobotElement";
        protected AutomationElement _uiaElement;
        protected IntPtr _mainWindowHandle;
        protected IntPtr _currentHandle;
        private SystemAccessibleObject _accObject;
        private System.Drawing.Rectangle _accLocation;

        /// <summary>
        /// Walks the control view from the element up to, but not including, the desktop root.
        /// _mainWindowHandle ends as the native handle of the last element visited below the root.
        /// _currentHandle is the element's own handle, replaced by any non-zero handle met directly
        /// after a zero one on the way up.
        /// </summary>
        public UIRobotElement(AutomationElement ele)
            : base()
        {
            _uiaElement = ele;
            TreeWalker tw = TreeWalker.ControlViewWalker;
            AutomationElement ae = ele;
            int hWnd = ae.Current.NativeWindowHandle;
            _currentHandle = new IntPtr(hWnd);

            // Get main window handle.
            try
            {
                while (true)
                {
                    if (ae == AutomationElement.RootElement)
                        break;
                    // A handle-less element takes the first ancestor window that has a handle, so
                    // posted messages and input have a window to go to.
                    if (hWnd == 0)
                    {
                        if (ae.Current.NativeWindowHandle != 0)
                        {
                            hWnd = ae.Current.NativeWindowHandle;
                            _currentHandle = new IntPtr(hWnd);
                        }
                    }
                    // hWnd tracks the latest visited element, so when the walk stops it holds the
                    // top-level element's handle, which is zero if that element has none.
                    hWnd = ae.Current.NativeWindowHandle;

                    AutomationElement aeParent = tw.GetParent(ae);
                    ae = aeParent;

                    if (null == aeParent)
                    {
                        break;
                    }
                }
            }
            catch (System.Windows.Automation.ElementNotAvailableException)
            {
                // A vanished element or a null parent ends the walk early. hWnd keeps the handle
                // of the last element read, so _mainWindowHandle can then be an inner window.
                ae = null;
            }
            catch (System.ArgumentNullException)
            {
                ae = null;
            }
            _mainWindowHandle = new IntPtr(hWnd);
            _accObject = null;
        }

        public UIRobotElement(AutomationElement ele, Accessibility.IAccessible iAcc, Object childId, System.Drawing.Rectangle loc)
            : this(ele)
        {
            // A null childId becomes 0, which IAccessible uses for the object itself rather than
            // one of its children.
            _accObject = new SystemAccessibleObject(iAcc, (int)(childId ?? 0));
            _accLocation = loc;
        }

        #region IDisposable Support
        private bool _isDisposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Standard dispose pattern. The finalizer passes false, so _accObject is never touched
        /// from the finalizer thread.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!this._isDisposed)
            {
                if (disposing)
                {
                    if (_accObject != null)
                    {
                        _accObject.Dispose();
                    }
                    _accObject = null;
                }
                _isDisposed = true;
            }
        }
        ~UIRobotElement()
        {
            Dispose(false);
        }
        #endregion

        public int GetValidHandle()
        {
            return _currentHandle.ToInt32();
        }

        public int GetMainHandle()
        {
            return _mainWindowHandle.ToInt32();
        }

        /// <summary>
        /// Make the element selector
        /// </summary>
        /// <param name="uiaEle"></param>
        /// <param name="accObj"></param>
        /// <returns></returns>
        private static string makeUIASelector(AutomationElement uiaEle, SystemAccessibleObject accObj = null)
        {
            IntPtr hWnd = IntPtr.Zero;
            List<OldControlDescription> ctrls = DesktopUtils.GetOldControlAttrList(uiaEle, out hWnd);
            IntPtr mhWnd = User32.GetAncestor(hWnd, 3);
            if (User32.IsWindowVisible(mhWnd))
                mhWnd = User32.GetAncestor(hWnd, 2);
            int pId;
            User32.GetWindowThreadProcessId(mhWnd, out pId);
            // Throws ArgumentException if the owning process has exited, so no selector can be
            // built for a window whose process is gone.
            string szAppName = Process.GetProcessById(pId).ProcessName;
            List<JObject> wnds = new List<JObject>();
            List<JObject> cts = new List<JObject>();
            List<WindowDescription> windows = DesktopUtils.GetWindowAttrList(mhWnd, hWnd);

            // Descriptions are emitted in reverse. The JSON array starts with the last
            // description, and only that entry carries the process name.
            for (int i = windows.Count - 1; i >= 0; i--)
            {
                WindowDescription wdesc = windows[i];
                JObject aWindowJson = new JObject();
                if (i == windows.Count - 1)
                {
                    aWindowJson["app"] = szAppName;
                }
                // Empty strings and a zero or negative id or index are left out, so a missing key
                // means the default and idx 0 is never written.
                if (!string.IsNullOrEmpty(wdesc.cls))
                {
                    aWindowJson["cls"] = wdesc.cls;
                }
                if (!string.IsNullOrEmpty(wdesc.title))
                {
                    aWindowJson["title"] = wdesc.title;
                }
                if (!string.IsNullOrEmpty(wdesc.ctrlname))
                {
                    aWindowJson["ctrlname"] = Common.Encode(wdesc.ctrlname);
                }
                if (wdesc.ctrlid > 0)
                {
                    aWindowJson["ctrlid"] = wdesc.ctrlid;
                }
                if (!string.IsNullOrEmpty(wdesc.aaname))
                {
                    aWindowJson["aaname"] = Common.Encode(wdesc.aaname);
                }
                if (wdesc.index > 0)
                {
                    aWindowJson["idx"] = wdesc.index;
                }
                wnds.Add(aWindowJson);
            }

            // With an accessible object, the control path comes from its accessible ancestry and
            // uses role names. Without one, it uses the UIA descriptions with cid, so the two
            // kinds of selector use different control keys.
            if (accObj != null)
            {
                List<ControlDescription> ctrlDesc = DesktopUtils.GetControlAttrList(hWnd, accObj);
                for (int i = ctrlDesc.Count - 1; i >= 0; i--)
                {
                    JObject aCtrlJson = new JObject();
                    ControlDescription cdesc = ctrlDesc[i];
                    aCtrlJson["role"] = DesktopUtils.Role2String(cdesc.role);
                    if (!string.IsNullOrEmpty(cdesc.autoId))
                    {
                        aCtrlJson["aid"] = Common.Encode(cdesc.autoId);
                    }
                    if (!string.IsNullOrEmpty(cdesc.name))
                    {
                        aCtrlJson["name"] = Common.Encode(cdesc.name);
                    }
                    if (cdesc.index > 0)
                    {
                        aCtrlJson["idx"] = cdesc.index;
                    }
                    cts.Add(aCtrlJson);
                }
            }
            else
            {
                for (int i = ctrls.Count - 1; i >= 0; i--)
                {
                    JObject aCtrlJson = new JObject();
                    OldControlDescription cdesc = ctrls[i];
                    aCtrlJson["cid"] = cdesc.cid;
                    if (!string.IsNullOrEmpty(cdesc.autoId))
                    {
                        aCtrlJson["aid"] = Common.Encode(cdesc.autoId);
                    }
                    if (!string.IsNullOrEmpty(cdesc.name))
                    {
                        aCtrlJson["name"] = Common.Encode(cdesc.name);
                    }
                    if (cdesc.index > 0)
                    {
                        aCtrlJson["idx"] = cdesc.index;
                    }
                    cts.Add(aCtrlJson);
                }
            }

            JObject obj = new JObject();
            JArray wndsJson = new JArray();
            for (int i = 0; i < wnds.Count; i++)
            {
                wndsJson.Add(wnds[i]);
            }
            obj["wnd"] = wndsJson;
            // The ctrl key is left out entirely when there are no control entries, giving for
            // example {"wnd":[{"app":"x","cls":"y"}]}.
            if (cts.Count > 0)
            {
                JArray ctrlsJson = new JArray();
                for (int i = 0; i < cts.Count; i++)
                {
                    ctrlsJson.Add(cts[i]);
                }
                obj["ctrl"] = ctrlsJson;
            }
            return JsonConvert.SerializeObject(obj);
        }

        public virtual string GetSelector()
        {
            return makeUIASelector(_uiaElement, _accObject);
        }

        /// <summary>
        /// Calculate the position for UI control operation.
        /// </summary>
        /// <param name="baseRect"></param>
        /// <param name="optArgs"></param>
        /// <returns></returns>
        public System.Windows.Point CalcPointOffset(Rect baseRect, OptionalArgs optArgs)
        {
            // Corners come from the WPF Rect, where right and bottom are X+Width and Y+Height. A
            // zero offset on a right or bottom corner therefore lands one pixel past the element's
            // last column or row. The default case is the centre with integer halves: rect
            // (100,200,51,31) gives (125,215) before offsets.
            int nX, nY;
            switch (optArgs.sCursorPosition)
            {
                case Common.MouseCursorPosition.TopLeft:
                    nX = (int)baseRect.TopLeft.X + optArgs.iCursorOffsetX;
                    nY = (int)baseRect.TopLeft.Y + optArgs.iCursorOffsetY;
                    break;
                case Common.MouseCursorPosition.TopRight:
                    nX = (int)baseRect.TopRight.X + optArgs.iCursorOffsetX;
                    nY = (int)baseRect.TopRight.Y + optArgs.iCursorOffsetY;
                    break;
                case Common.MouseCursorPosition.BottomLeft:
                    nX = (int)baseRect.BottomLeft.X + optArgs.iCursorOffsetX;
                    nY = (int)baseRect.BottomLeft.Y + optArgs.iCursorOffsetY;
                    break;
                case Common.MouseCursorPosition.BottomRight:
                    nX = (int)baseRect.BottomRight.X + optArgs.iCursorOffsetX;
                    nY = (int)baseRect.BottomRight.Y + optArgs.iCursorOffsetY;
                    break;
                default:
                    nX = (int)baseRect.X + (int)baseRect.Width / 2 + optArgs.iCursorOffsetX;
                    nY = (int)baseRect.Y + (int)baseRect.Height / 2 + optArgs.iCursorOffsetY;
                    break;
            }
            return new System.Windows.Point(nX, nY);
        }

        private System.Windows.Point CalcClickPoint(OptionalArgs optArgs)
        {
            // UIA bounds are in screen coordinates. The stored accessible location replaces them
            // when one exists.
            Rect baseRect = new Rect(_uiaElement.Current.BoundingRectangle.Left, _uiaElement.Current.BoundingRectangle.Top, _uiaElement.Current.BoundingRectangle.Width, _uiaElement.Current.BoundingRectangle.Height);
            bool bVisible = true;
            if (_accObject != null)
            {
                baseRect = new Rect(_accLocation.X, _accLocation.Y, _accLocation.Width, _accLocation.Height);
                try
                {
                    int nAccState = _accObject.State;
                    // Either of these two state bits makes the element count as not operable, so
                    // no click point is produced. A failure to read the state is ignored, and the
                    // element is then treated as operable.
                    if ((nAccState & 0x8000) == 0x8000 || (nAccState & 0x1) == 0x1)
                    {
                        bVisible = false;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            // Only a rectangle with both width and height zero is refused. A zero width with a
            // non-zero height still yields a point.
            if ((baseRect.Width == 0 && baseRect.Height == 0) || !bVisible)
            {
                throw new Exception("Element operate exception");
            }
            return CalcPointOffset(baseRect, optArgs);
        }

        private void MouseInvoke(object state)
        {
            // Only the first supported pattern is used, in the order Invoke, SelectionItem,
            // ExpandCollapse, Toggle. Any failure, including an element with none of them, signals
            // the waiting caller to fall back to a coordinate click.
            if (_accObject == null)
            {
                try
                {
                    if (_uiaElement.GetSupportedPatterns().Contains(InvokePattern.Pattern))
                    {
                        InvokePattern invokePattern = _uiaElement.GetCurrentPattern(InvokePattern.Pattern) as InvokePattern;
                        if (invokePattern != null)
                        {
                            invokePattern.Invoke();
                        }
                    }
                    else if (_uiaElement.GetSupportedPatterns().Contains(SelectionItemPattern.Pattern))
                    {
                        var sip = _uiaElement.GetCurrentPattern(SelectionItemPattern.Pattern) as SelectionItemPattern;
                        sip.Select();
                    }
                    else if (_uiaElement.GetSupportedPatterns().Contains(ExpandCollapsePattern.Pattern))
                    {
                        ExpandCollapsePattern ecp = _uiaElement.GetCurrentPattern(ExpandCollapsePattern.Pattern) as ExpandCollapsePattern;
                        // Expands only when not already expanded, so repeating the click never
                        // collapses an open element.
                        if (ecp.Current.ExpandCollapseState != ExpandCollapseState.Expanded)
                            ecp.Expand();
                    }
                    else if (_uiaElement.GetSupportedPatterns().Contains(TogglePattern.Pattern))
                    {
                        var tgp = _uiaElement.GetCurrentPattern(TogglePattern.Pattern) as TogglePattern;
                        tgp.Toggle();
                    }
                    else
                    {
                        throw new Exception("no support pat.");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    ((ManualResetEvent)state).Set();
                }
            }
            else
            {
                try
                {
                    // For accessible objects the default action replaces the pattern search, and a
                    // failure signals the same fallback.
                    _accObject.DoDefaultAction();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    ((ManualResetEvent)state).Set();
                }
            }
        }

        /// <summary>
        /// Adds one press to keyDownList and one release to keyUpList per modifier named in
        /// sKeyModifiers. Matching is by case-sensitive substring, so any separator or a JSON array
        /// form works, but "alt" in lower case is ignored. Presses and releases both follow the
        /// order Alt, Ctrl, Shift, Win. null, "none" and "[]" add nothing.
        /// </summary>
        internal static void FillKeyList(string sKeyModifiers, ref List<User32.INPUT> keyDownList, ref List<User32.INPUT> keyUpList)
        {
            if (sKeyModifiers != null && sKeyModifiers != "none" && sKeyModifiers != "[]")
            {
                if (sKeyModifiers.IndexOf("Alt") != -1)
                {
                    User32.INPUT[] altDown = new User32.INPUT[2];
                    altDown[0].type = altDown[1].type = User32.INPUT_KEYBOARD;
                    altDown[0].ki.dwFlags = 0;
                    altDown[1].ki.dwFlags = User32.KEYEVENTF_KEYUP;
                    altDown[0].ki.wVk = altDown[1].ki.wVk = User32.VK_MENU;
                    altDown[0].ki.wScan = altDown[1].ki.wScan = (short)User32.MapVirtualKey(User32.VK_MENU, 0);
                    keyDownList.Add(altDown[0]);
                    keyUpList.Add(altDown[1]);
                }
                if (sKeyModifiers.IndexOf("Ctrl") != -1)
                {
                    User32.INPUT[] ctrlDown = new User32.INPUT[2];
                    ctrlDown[0].type = ctrlDown[1].type = User32.INPUT_KEYBOARD;
                    ctrlDown[0].ki.dwFlags = 0;
                    ctrlDown[1].ki.dwFlags = User32.KEYEVENTF_KEYUP;
                    ctrlDown[0].ki.wVk = ctrlDown[1].ki.wVk = User32.VK_CONTROL;
                    ctrlDown[0].ki.wScan = ctrlDown[1].ki.wScan = (short)User32.MapVirtualKey(User32.VK_CONTROL, 0);
                    keyDownList.Add(ctrlDown[0]);
                    keyUpList.Add(ctrlDown[1]);
                }
                if (sKeyModifiers.IndexOf("Shift") != -1)
                {
                    User32.INPUT[] shiftDown = new User32.INPUT[2];
                    shiftDown[0].type = shiftDown[1].type = User32.INPUT_KEYBOARD;
                    shiftDown[0].ki.dwFlags = 0;
                    shiftDown[1].ki.dwFlags = User32.KEYEVENTF_KEYUP;
                    shiftDown[0].ki.wVk = shiftDown[1].ki.wVk = User32.VK_SHIFT;
                    shiftDown[0].ki.wScan = shiftDown[1].ki.wScan = (short)User32.MapVirtualKey(User32.VK_SHIFT, 0);
                    keyDownList.Add(shiftDown[0]);
                    keyUpList.Add(shiftDown[1]);
                }
                if (sKeyModifiers.IndexOf("Win") != -1)
                {
                    User32.INPUT[] winDown = new User32.INPUT[2];
                    winDown[0].type = winDown[1].type = User32.INPUT_KEYBOARD;
                    winDown[0].ki.dwFlags = 0;
                    winDown[1].ki.dwFlags = User32.KEYEVENTF_KEYUP;
                    winDown[0].ki.wVk = winDown[1].ki.wVk = 91; // VK_LWIN
                    winDown[0].ki.wScan = winDown[1].ki.wScan = (short)User32.MapVirtualKey(91, 0);
                    keyDownList.Add(winDown[0]);
                    keyUpList.Add(winDown[1]);
                }
            }
        }

        public void MouseSimulateOrMessage(int cx, int cy, Common.MouseButtonType iButton, Common.MouseActionType iType, OptionalArgs optArgs)
        {
            if (optArgs.sSimulate == Common.SimulateMode.Message)
            {
                // Mouse messages take the point in the window's client coordinates.
                User32.POINT pt = new User32.POINT { x = cx, y = cy };
                User32.ScreenToClient(_currentHandle, ref pt);
                cx = pt.x;
                cy = pt.y;
                // x goes in the low word and y in the high word of lParam: (10,20) packs to
                // 0x0014000A. The move is posted first, so the target sees the pointer over the
                // point before the button messages.
                User32.PostMessage(_currentHandle, User32.WM_MOUSEMOVE, 0, cx + (cy << 16));//hover first.
                // Runs once for click and twice, 10 ms apart, for every other type. In this mode
                // down and up therefore also post full press-and-release pairs.
                for (int i = 0; i < 2; i++)
                {
                    switch (iButton)
                    {
                        case Common.MouseButtonType.left:
                            User32.PostMessage(_currentHandle, User32.WM_LBUTTONDOWN, 1, cx + (cy << 16));
                            User32.PostMessage(_currentHandle, User32.WM_LBUTTONUP, 0, cx + (cy << 16));
                            break;
                        case Common.MouseButtonType.right:
                            User32.PostMessage(_currentHandle, User32.WM_RBUTTONDOWN, 2, cx + (cy << 16));
                            User32.PostMessage(_currentHandle, User32.WM_RBUTTONUP, 0, cx + (cy << 16));
                            break;
                        case Common.MouseButtonType.middle:
                            User32.PostMessage(_currentHandle, User32.WM_MBUTTONDOWN, 0, cx + (cy << 16));
                            User32.PostMessage(_currentHandle, User32.WM_MBUTTONUP, 0, cx + (cy << 16));
                            break;
                        default:
                            break;
                    }
                    if (iType == Common.MouseActionType.click)
                        break;
                    UIRobot.InterruptibleDelay(10);
                }
            }
            else
            {
                // set cursor
                User32.SetCursorPos(cx, cy);

                // prepare operation(ctrl, alt, shift, win)
                List<User32.INPUT> keyDownList = new List<User32.INPUT>();
                List<User32.INPUT> keyUpList = new List<User32.INPUT>();
                if (optArgs.sKeyModifiers != null && optArgs.sKeyModifiers != "none" && optArgs.sKeyModifiers != "[]")
                {
                    try
                    {
                        // Focus is moved only when modifiers are requested. A failure is logged
                        // and the click still happens.
                        _uiaElement.SetFocus();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.D(CLASS_NAME, ex.Message);
                    }
                    FillKeyList(optArgs.sKeyModifiers, ref keyDownList, ref keyUpList);
                }

                // click
                List<User32.INPUT> inList = new List<User32.INPUT>();
                inList.AddRange(keyDownList);

                // dx and dy are filled but no move flag is set, so SendInput clicks wherever the
                // SetCursorPos call above left the pointer.
                User32.INPUT[] clk = new User32.INPUT[2];
                clk[0].type = clk[1].type = User32.INPUT_MOUSE;
                clk[0].mi.dx = clk[1].mi.dx = cx;
                clk[0].mi.dy = clk[1].mi.dy = cy;
                switch (iButton)
                {
                    case Common.MouseButtonType.left:
                        clk[0].mi.dwFlags = User32.MOUSEEVENTF_LEFTDOWN;
                        clk[1].mi.dwFlags = User32.MOUSEEVENTF_LEFTUP;
                        break;
                    case Common.MouseButtonType.right:
                        clk[0].mi.dwFlags = User32.MOUSEEVENTF_RIGHTDOWN;
                        clk[1].mi.dwFlags = User32.MOUSEEVENTF_RIGHTUP;
                        break;
                    case Common.MouseButtonType.middle:
                        clk[0].mi.dwFlags = User32.MOUSEEVENTF_MIDDLEDOWN;
                        clk[1].mi.dwFlags = User32.MOUSEEVENTF_MIDDLEUP;
                        break;
                    // An unknown button leaves dwFlags at zero, so the events do nothing.
                    default:
                        break;
                }
                clk[0].mi.time = clk[1].mi.time = 0;
                clk[0].mi.dwExtraInfo = clk[1].mi.dwExtraInfo = IntPtr.Zero;
                clk[0].mi.mouseData = clk[1].mi.mouseData = 0;
                // click adds one down/up pair and dbclick adds two. down adds only the press, and
                // every other type only the release, so a down needs a separate call to release
                // the button.
                if (iType == Common.MouseActionType.click || iType == Common.MouseActionType.dbclick)
                {
                    inList.AddRange(clk);
                    if (iType == Common.MouseActionType.dbclick)
                    {
                        inList.AddRange(clk);
                    }
                }
                else if (iType == Common.MouseActionType.down)
                {
                    inList.Add(clk[0]);
                }
                else
                {
                    inList.Add(clk[1]);
                }

                // Modifiers are released in the order they were pressed, after the click. All
                // events go out in one SendInput call, so other input is not interleaved with
                // them.
                inList.AddRange(keyUpList);
                try
                {
                    User32.SendInput((uint)inList.Count, inList.ToArray(), Marshal.SizeOf(new User32.INPUT()));
                }
                catch (Exception ex)
                {
                    Logger.Instance.D(CLASS_NAME, ex.Message);
                }
            }
        }

        public virtual void MouseAction(string sButton = "left", string sType = "click",
            int iTimeOut = Common.DEFAULT_TIMEOUT, string option = null)
        {
            Logger.Instance.D(CLASS_NAME, "Enter MouseAction.");
            Common.MouseButtonType iButton;
            // An unknown name leaves the enum's default value, because the TryParse result is not
            // checked.
            Enum.TryParse<Common.MouseButtonType>(sButton, out iButton);
            Common.MouseActionType iType;
            Enum.TryParse<Common.MouseActionType>(sType, out iType);
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);

            Point cliPnt;
            int cx, cy;

            try
            {
                // set focus
                if (optArgs.bSetForeground)
                {
                    SetForeground();
                }

                if (iButton == Common.MouseButtonType.left && optArgs.sSimulate == Common.SimulateMode.UIA)
                {
                    ManualResetEvent invokeFailed = new ManualResetEvent(false);
                    ThreadPool.QueueUserWorkItem(new WaitCallback(MouseInvoke), invokeFailed);
                    // The event is set only from MouseInvoke's catch blocks. A timeout here
                    // therefore means no pattern call failed within 500 ms, and the click counts
                    // as done. A signal means the pattern route failed, and the coordinate click
                    // below runs instead. Because the invoke runs on a pool thread, an Invoke that
                    // blocks longer than 500 ms does not hold up the caller, and a failure raised
                    // after the wait no longer triggers the coordinate click.
                    if(invokeFailed.WaitOne(500, false) == false)//try invoke, false means not exception
                    {
                        UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Logger.Instance.D(CLASS_NAME, ex.Message);
            }

            // This is outside the try, so a zero-size or non-operable element raises to the caller
            // instead of being logged.
            cliPnt = CalcClickPoint(optArgs);
            cx = (int)cliPnt.X;
            cy = (int)cliPnt.Y;

            MouseSimulateOrMessage(cx, cy, iButton, iType, optArgs);

            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        protected void HoverSimulateOrMessage(int cx, int cy, OptionalArgs optArgs)
        {
            if (optArgs.sSimulate == Common.SimulateMode.Message)
            {
                User32.POINT pt = new User32.POINT { x = cx, y = cy };
                User32.ScreenToClient(_currentHandle, ref pt);
                User32.PostMessage(_currentHandle, User32.WM_MOUSEMOVE, 0, pt.x + (pt.y << 16));
            }
            else
            {
                // Absolute mouse_event coordinates are normalised to 0..65535 across the primary
                // screen, and the added 0.99 rounds the result up. On a 1920-pixel-wide screen, x
                // = 960 gives 960 * 65535 / 1919 + 0.99, which is 32785.
                int fx = (int)(cx * 65535.0 / (User32.GetSystemMetrics(0)/*SM_CXSCREEN*/ - 1) + 0.99);
                int fy = (int)(cy * 65535.0 / (User32.GetSystemMetrics(1)/*SM_CYSCREEN*/ - 1) + 0.99);
                User32.mouse_event(User32.MOUSEEVENTF_ABSOLUTE | User32.MOUSEEVENTF_MOVE, fx, fy, 0, 0);
            }
        }

        public virtual void MouseHover(int iTimeOut, string option = null)
        {
            Logger.Instance.D(CLASS_NAME, "Enter MouseHover.");
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);

            // Computed before the try, unlike in MouseAction, so a zero-size or non-operable
            // element throws to the caller. Errors after this point are only logged.
            Point cliPnt = CalcClickPoint(optArgs);
            try
            {
                // set focus
                if (optArgs.bSetForeground)
                {
                    SetForeground();
                }

                HoverSimulateOrMessage((int)cliPnt.X, (int)cliPnt.Y, optArgs);

                UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Logger.Instance.D(CLASS_NAME, ex.Message);
            }
        }

        /// <summary>
        /// Types sText into the window found for this element. Clearing and caret moves go through
        /// SendKeys to whichever window has focus, in both modes, before the thread input is
        /// attached.
        /// </summary>
        public void KeyboardSimulateOrMessageString(string sText, bool bEmptyField, int iDelayBetweenKeys, OptionalArgs optArgs)
        {
            // Clear first if set.
            if (bEmptyField)
            {
                // Ctrl+Home, Ctrl+Shift+End and Backspace select and delete the whole content. The
                // loop runs exactly once.
                for (int i = 0; i < 1; i++)
                {
                    System.Windows.Forms.SendKeys.SendWait("^{HOME}");//ctrl+home to move to the first
                    System.Windows.Forms.SendKeys.SendWait("^+{END}");
                    System.Windows.Forms.SendKeys.SendWait("{BACKSPACE}");
                }
            }
            else
            {
                // Without clearing, the caret goes to the end so the text is appended.
                System.Windows.Forms.SendKeys.SendWait("^{END}");//ctrl+end to move to the end
            }
            // Gives the target time to handle the SendKeys keystrokes before typing starts.
            System.Threading.Thread.Sleep(100);

            Random rd = new Random();
            char[] charArray = sText.ToCharArray();
            int pID;
            int dwThreadID = User32.GetWindowThreadProcessId(_currentHandle, out pID);
            // Joins this thread's input state with the window's thread for the whole typing loop.
            // It is detached again at the end of the method.
            User32.AttachThreadInput((IntPtr)Kernel32.GetCurrentThreadId(), (IntPtr)dwThreadID, 1);

            if (optArgs.sSimulate == Common.SimulateMode.UIA)
            {
                foreach (char ch in charArray)
                {
                    User32.INPUT[] KeyChar = new User32.INPUT[2];
                    if (ch >= 0 && ch < 256)
                    {
                        // VkKeyScan returns the virtual key in the low byte and the shift state in
                        // the high byte, with bit 0 of the high byte meaning Shift. -1 means no
                        // key types this character. For example, 'A' on a US layout gives 0x0141,
                        // which is Shift plus VK 0x41.
                        short keyCode = User32.VkKeyScan(ch);
                        if (keyCode != -1)
                        {
                            bool bShift = ((keyCode >> 8) & 1) != 0;
                            // With Caps Lock on, letters need the opposite Shift state to come out
                            // in the requested case.
                            if (((User32.GetKeyState(User32.VK_CAPITAL) & 1) != 0) && (ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z'))
                            {
                                bShift = !bShift;
                            }
                            KeyChar[0].type = KeyChar[1].type = User32.INPUT_KEYBOARD;
                            KeyChar[0].ki.dwFlags = 0;
                            if (bShift)
                            {
                                KeyChar[0].ki.wVk = User32.VK_SHIFT;
                                KeyChar[0].ki.wScan = (short)User32.MapVirtualKey(User32.VK_SHIFT, 0);
                                User32.SendInput(1, KeyChar, Marshal.SizeOf(new User32.INPUT()));
                                Thread.Sleep(20);
                            }
                            KeyChar[0].ki.wVk = KeyChar[1].ki.wVk = (short)(keyCode & 0xFF);
                            KeyChar[0].ki.wScan = KeyChar[1].ki.wScan = (short)User32.MapVirtualKey(keyCode & 0xFF, 0);
                            KeyChar[1].ki.dwFlags = User32.KEYEVENTF_KEYUP;
                            User32.SendInput(2, KeyChar, Marshal.SizeOf(new User32.INPUT()));
                            if (bShift)
                            {
                                Thread.Sleep(20);
                                KeyChar[0].ki.wVk = User32.VK_SHIFT;
                                KeyChar[0].ki.wScan = (short)User32.MapVirtualKey(User32.VK_SHIFT, 0);
                                KeyChar[0].ki.dwFlags = User32.KEYEVENTF_KEYUP;
                                User32.SendInput(1, KeyChar, Marshal.SizeOf(new User32.INPUT()));
                            }
                            // Delays under 20 ms become 20 to 24 ms, with a small random part. A
                            // true result from InterruptibleDelay stops typing, and the remaining
                            // characters are not sent.
                            if (UIRobot.InterruptibleDelay(iDelayBetweenKeys < 20 ? 20 + rd.Next(5) : iDelayBetweenKeys))
                                break;
                            // Skips the Unicode path below. That path only handles characters
                            // above 255 or with no key mapping.
                            continue;
                        }
                    }
                    // For Unicode injection, wVk must be 0 and the UTF-16 code unit goes in wScan.
                    // A character outside the BMP is therefore sent as its two surrogates, one
                    // after the other.
                    KeyChar[0].type = User32.INPUT_KEYBOARD;
                    KeyChar[0].ki.wVk = 0;
                    KeyChar[0].ki.wScan = (short)ch;
                    KeyChar[0].ki.dwFlags = User32.KEYEVENTF_UNICODE;
                    KeyChar[0].ki.time = 0;
                    KeyChar[0].ki.dwExtraInfo = IntPtr.Zero;
                    KeyChar[1].type = User32.INPUT_KEYBOARD;
                    KeyChar[1].ki.wVk = 0;
                    KeyChar[1].ki.wScan = (short)ch;
                    KeyChar[1].ki.dwFlags = User32.KEYEVENTF_UNICODE | User32.KEYEVENTF_KEYUP;
                    KeyChar[1].ki.time = 0;
                    KeyChar[1].ki.dwExtraInfo = IntPtr.Zero;
                    User32.SendInput(2, KeyChar, Marshal.SizeOf(new User32.INPUT()));
                    if (UIRobot.InterruptibleDelay(iDelayBetweenKeys < 20 ? 20 + rd.Next(5) : iDelayBetweenKeys))
                        break;
                }
            }
            else
            {
                foreach (char ch in charArray)
                {
                    // Message mode posts each character with no key events, so the Shift and Caps
                    // Lock handling does not apply. The per-character delay still does.
                    User32.PostMessage(_currentHandle, 646 /*WM_IME_CHAR*/, (int)ch, 0);
                    if (UIRobot.InterruptibleDelay(iDelayBetweenKeys < 20 ? 20 + rd.Next(5) : iDelayBetweenKeys))
                        break;
                }
            }
            User32.AttachThreadInput((IntPtr)Kernel32.GetCurrentThreadId(), (IntPtr)dwThreadID, 0);
        }

        /// <summary>
        /// iKeyCode uses the VkKeyScan layout: the virtual key in the low byte and bit 8 for Shift.
        /// Explicit sKeyModifiers take precedence, and bit 8 is then ignored.
        /// </summary>
        public void KeyboardSimulateOrMessageKeyCode(int iKeyCode, OptionalArgs optArgs)
        {
            List<User32.INPUT> keyDownList = new List<User32.INPUT>();
            List<User32.INPUT> keyUpList = new List<User32.INPUT>();
            if (optArgs.sKeyModifiers != null && optArgs.sKeyModifiers != "none" && optArgs.sKeyModifiers != "[]")
            {
                FillKeyList(optArgs.sKeyModifiers, ref keyDownList, ref keyUpList);
            }
            else if (((iKeyCode >> 8) & 1) != 0)
            {
                User32.INPUT[] shiftDown = new User32.INPUT[2];
                shiftDown[0].type = shiftDown[1].type = User32.INPUT_KEYBOARD;
                shiftDown[0].ki.dwFlags = 0;
                shiftDown[1].ki.dwFlags = User32.KEYEVENTF_KEYUP;
                shiftDown[0].ki.wVk = shiftDown[1].ki.wVk = User32.VK_SHIFT;
                shiftDown[0].ki.wScan = shiftDown[1].ki.wScan = (short)User32.MapVirtualKey(User32.VK_SHIFT, 0);
                keyDownList.Add(shiftDown[0]);
                keyUpList.Add(shiftDown[1]);
            }

            int pID;
            int dwThreadID = User32.GetWindowThreadProcessId(_currentHandle, out pID);
            User32.AttachThreadInput((IntPtr)Kernel32.GetCurrentThreadId(), (IntPtr)dwThreadID, 1);
            if (optArgs.sSimulate == Common.SimulateMode.UIA)
            {
                if (keyDownList.Count > 0)
                {
                    User32.SendInput((uint)keyDownList.Count, keyDownList.ToArray(), Marshal.SizeOf(new User32.INPUT()));
                    // The 70 ms gaps keep the modifier presses and releases apart from the key
                    // itself.
                    System.Threading.Thread.Sleep(70);
                }

                User32.INPUT[] KeyDown = new User32.INPUT[2];
                // With -1 both entries stay zero-filled, so the SendInput below carries no key.
                if (iKeyCode != -1)
                {
                    KeyDown[0].type = KeyDown[1].type = User32.INPUT_KEYBOARD;
                    KeyDown[0].ki.dwFlags = 0;
                    KeyDown[1].ki.dwFlags = User32.KEYEVENTF_KEYUP;
                    KeyDown[0].ki.wVk = KeyDown[1].ki.wVk = (short)(iKeyCode & 0xFF);
                    KeyDown[0].ki.wScan = KeyDown[1].ki.wScan = (short)User32.MapVirtualKey(iKeyCode & 0xFF, 0);
                }
                List<User32.INPUT> inList = new List<User32.INPUT>();
                inList.Add(KeyDown[0]);
                inList.Add(KeyDown[1]);
                User32.SendInput((uint)inList.Count, inList.ToArray(), Marshal.SizeOf(new User32.INPUT()));

                if (keyUpList.Count > 0)
                {
                    System.Threading.Thread.Sleep(70);
                    User32.SendInput((uint)keyUpList.Count, keyUpList.ToArray(), Marshal.SizeOf(new User32.INPUT()));
                }
            }
            else
            {
                // Message mode still presses modifiers globally with keybd_event, while the key
                // itself is posted only to this window.
                foreach(User32.INPUT ki in keyDownList)
                {
                    User32.keybd_event((byte)ki.ki.wVk, 0, 0, 0);
                    Thread.Sleep(15);
                }

                uint scanCode = User32.MapVirtualKey(iKeyCode & 0xFF, 0);
                // Keystroke lParam puts the repeat count of 1 in bits 0-15 and the scan code in
                // bits 16-23. Scan code 0x1E gives 0x001E0001.
                uint lParam = (uint)(1 | (scanCode << 16));
                uint lParamALT = 0;
                if (!string.IsNullOrEmpty(optArgs.sKeyModifiers) && optArgs.sKeyModifiers.IndexOf("Alt") != -1)
                {
                    // Bit 29 is the context code. It is set on the key-down only when Alt is among
                    // the modifiers.
                    lParamALT = 0x20000000;
                }

                if (Common.IsVkExtended(iKeyCode & 0xFF))
                {
                    // Bit 24 marks an extended key.
                    lParam |= 0x01000000;
                }
                User32.PostMessage(_currentHandle, User32.WM_KEYDOWN, iKeyCode & 0xFF, (int)(lParam | lParamALT));// WM_KEYDOWN

                // Bits 30 and 31 mark the key as previously down and now being released, so
                // 0x001E0001 becomes 0xC01E0001. The Alt bit is not carried over to the key-up.
                lParam |= 0xC0000000;
                User32.PostMessage(_currentHandle, User32.WM_KEYUP, iKeyCode & 0xFF, (int)lParam);// WM_KEYUP

                foreach (User32.INPUT ki in keyUpList)
                {
                    User32.keybd_event((byte)ki.ki.wVk, 0, User32.KEYEVENTF_KEYUP, 0);
                    Thread.Sleep(15);
                }
            }

            User32.AttachThreadInput((IntPtr)Kernel32.GetCurrentThreadId(), (IntPtr)dwThreadID, 0);
        }

        public virtual void KeyboardInputText(string sText, bool bEmptyField, int iDelayBetweenKeys = Common.DEFAULT_KEYDELAY,
            int iTimeOut = Common.DEFAULT_TIMEOUT, string option = null)
        {
            Logger.Instance.D(CLASS_NAME, "Enter KeyboardInputText.");
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            // set focus
            if (optArgs.bSetForeground)
            {
                SetForeground();
            }

            // The ValuePattern route is tried only for UIA elements in UIA mode. It sets the text
            // directly and returns without any keystrokes. Without clearing, the new text is
            // appended to the current value.
            if (_accObject == null && optArgs.sSimulate == Common.SimulateMode.UIA)
            {
                try
                {
                    object patternObj = null;
                    if (_uiaElement.TryGetCurrentPattern(ValuePattern.Pattern, out patternObj))
                    {
                        _uiaElement.SetFocus();
                        if (bEmptyField)
                            ((ValuePattern)patternObj).SetValue(sText);
                        else
                        {
                            string text = ((ValuePattern)patternObj).Current.Value;
                            text += sText;
                            ((ValuePattern)patternObj).SetValue(text);
                        }
                        UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                        return;
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // A read-only value or a vanished element falls through to typing. Other
                    // exceptions propagate.
                    Console.WriteLine(ex);
                }
                catch (ElementNotAvailableException enaex)
                {
                    Console.WriteLine(enaex);
                }
            }

            // Every failure from here on is only printed, and iDelayAfter still applies.
            try
            {
                if (_accObject == null)
                {
                    try
                    {
                        _uiaElement.SetFocus();
                        UIRobot.InterruptibleDelay(100);
                    }
                    catch (InvalidOperationException ex)
                    {
                        Console.WriteLine(ex);
                    }
                }
                else
                {
                    try
                    {
                        // Make specified element receive focus
                        _accObject.IAccessible.accSelect(1/*Focus*/, _accObject.ChildID);
                        if ((_accObject.State & 0x0004) != 0x0004) // AccState: STATE_SYSTEM_FOCUSED 
                        {
                            throw new InvalidOperationException();
                        }
                    }
                    catch (InvalidOperationException ex)
                    {
                        Console.WriteLine(ex);
                        // Set focus by simulating mouse operation.
                        var aclLoc = _accLocation;
                        // As a fallback, a real left click lands at the centre of the stored
                        // location, and then the pointer is put back. mouse_event without a move
                        // flag clicks at the cursor position just set.
                        User32.POINT myCursorPos = new User32.POINT();
                        User32.GetCursorPos(out myCursorPos);
                        User32.SetCursorPos(aclLoc.X + aclLoc.Width / 2, aclLoc.Y + aclLoc.Height / 2);
                        User32.mouse_event(User32.MOUSEEVENTF_LEFTDOWN, 0, 0, 0, 0);
                        User32.mouse_event(User32.MOUSEEVENTF_LEFTUP, 0, 0, 0, 0);
                        User32.SetCursorPos(myCursorPos.x, myCursorPos.y);
                    }
                    UIRobot.InterruptibleDelay(100);
                }
                KeyboardSimulateOrMessageString(sText, bEmptyField, iDelayBetweenKeys, optArgs);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        public virtual void KeyboardPressKey(int iKeyCode, int iDelayBetweenKeys = Common.DEFAULT_KEYDELAY,
            int iTimeOut = Common.DEFAULT_TIMEOUT, string option = null)
        {
            Logger.Instance.D(CLASS_NAME, "Enter KeyboardPressKey.");
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            // set focus
            if (optArgs.bSetForeground)
            {
                SetForeground();
            }

            try
            {
                if (_accObject == null)
                {
                    try
                    {
                        _uiaElement.SetFocus();
                        UIRobot.InterruptibleDelay(100);
                    }
                    catch (InvalidOperationException ex)
                    {
                        Console.WriteLine(ex);
                    }
                }
                else
                {
                    try
                    {
                        _accObject.IAccessible.accSelect(1/*Focus*/, _accObject.ChildID);
                        if ((_accObject.State & 0x0004) != 0x0004) // AccState: STATE_SYSTEM_FOCUSED 
                        {
                            throw new InvalidOperationException();
                        }
                    }
                    catch (InvalidOperationException ex)
                    {
                        Console.WriteLine(ex);
                        var aclLoc = _accLocation;
                        User32.POINT myCursorPos = new User32.POINT();
                        User32.GetCursorPos(out myCursorPos);
                        User32.SetCursorPos(aclLoc.X + aclLoc.Width / 2, aclLoc.Y + aclLoc.Height / 2);
                        User32.mouse_event(User32.MOUSEEVENTF_LEFTDOWN, aclLoc.X + aclLoc.Width / 2, aclLoc.Y + aclLoc.Height / 2, 0, 0);
                        User32.mouse_event(User32.MOUSEEVENTF_LEFTUP, aclLoc.X + aclLoc.Width / 2, aclLoc.Y + aclLoc.Height / 2, 0, 0);
                        User32.SetCursorPos(myCursorPos.x, myCursorPos.y);
                    }
                    UIRobot.InterruptibleDelay(100);
                }
                KeyboardSimulateOrMessageKeyCode(iKeyCode, optArgs);
                // This is inside the try, so iDelayAfter is skipped when the key press fails.
                UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Logger.Instance.D(CLASS_NAME, ex.Message);
            }
        }

        public virtual void TextClick(string sText, string sRule = "instr", int iOccurrence = 1, string sButton = "left",
            string sType = "click", int iTimeOut = Common.DEFAULT_TIMEOUT, string option = null)
        {
            Logger.Instance.D(CLASS_NAME, "Enter TextClick.");
            Common.TextMatchRule iRule;
            Enum.TryParse<Common.TextMatchRule>(sRule, out iRule);
            Common.MouseButtonType iButton;
            Enum.TryParse<Common.MouseButtonType>(sButton, out iButton);
            Common.MouseActionType iType;
            Enum.TryParse<Common.MouseActionType>(sType, out iType);
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);

            int iOccCur = 0;

            int left, top, width, height;

            Rect bRect = _uiaElement.Current.BoundingRectangle;
            left = (int)bRect.X;
            top = (int)bRect.Y;
            width = (int)bRect.Width;
            height = (int)bRect.Height;

            // For UIA elements with a TextPattern, the match is located in the document text. That
            // route returns even when nothing matches, so the word-location route below only runs
            // when TextPattern is missing or for accessible objects.
            if (_accObject == null)//default implement
            {
                object patternObj = null;
                if (_uiaElement.TryGetCurrentPattern(TextPattern.Pattern, out patternObj))
                {
                    TextPattern tp = (TextPattern)patternObj;
                    string fullText = tp.DocumentRange.GetText(-1);
                    Range range = TextMatchPosition(fullText, sText, iRule, ref iOccCur, iOccurrence);
                    if (range.pos >= 0 && iOccCur >= iOccurrence)
                    {
                        TextPatternRange tpr = tp.DocumentRange.Clone();
                        tpr.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, range.pos);
                        // The start endpoint moves forward by pos, and the end endpoint moves by
                        // pos + len - length, which is zero or negative. For a 20-character text
                        // with a match at 5 of length 3, start moves +5 and end moves -12,
                        // covering characters 5 to 7.
                        tpr.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, range.pos + range.len - fullText.Length);
                        Rect[] rectArray = tpr.GetBoundingRectangles();
                        if (rectArray.Length != 0)
                        {
                            // set focus
                            if (optArgs.bSetForeground)
                            {
                                SetForeground();
                            }
                            // One rectangle comes back per line. A match that spans lines becomes
                            // the box from the first line's top-left to the last line's
                            // bottom-right.
                            Rect bText = new Rect(rectArray[0].TopLeft, rectArray[rectArray.Length - 1].BottomRight);
                            Point cliPnt = CalcPointOffset(bText, optArgs);
                            MouseSimulateOrMessage((int)cliPnt.X, (int)cliPnt.Y, iButton, iType, optArgs);
                        }
                    }
                    UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                    return;
                }
            }
            else
            {
                // Takes the live location from the accessible object here. TextHover and TextFind
                // use the location stored at construction.
                var aclLoc = _accObject.Location;
                left = aclLoc.X;
                top = aclLoc.Y;
                width = aclLoc.Width;
                height = aclLoc.Height;
            }

            // GetRectStringLocation takes coordinates relative to the window at _currentHandle, so
            // the screen position is shifted by that window's origin. Width and height stay as
            // they are.
            Rect windowRect = AutomationElement.FromHandle(_currentHandle).Current.BoundingRectangle;
            left -= (int)windowRect.X;
            top -= (int)windowRect.Y;

            List<StringWithLocation[]> contents = GetRectStringLocation(_currentHandle, left, top, width, height);
            // TextRectExactly keeps its own occurrence count, independent of iOccCur above.
            Rect bInRect = TextRectExactly(contents, sText, iRule, iOccurrence);
            if (!bInRect.Equals(Rect.Empty))
            {
                // set focus
                if (optArgs.bSetForeground)
                {
                    SetForeground();
                }
                Point cliPnt = CalcPointOffset(bInRect, optArgs);
                MouseSimulateOrMessage((int)cliPnt.X, (int)cliPnt.Y, iButton, iType, optArgs);
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        /// <summary>
        /// Estimates where a substring sits inside a line rectangle. The text before it, the match
        /// and the text after it are measured with the default font, and the rectangle width is
        /// split in those proportions. Widths 30, 20 and 50 on a line at left 200 and 400 wide give
        /// left 200 + 400 * 0.3 = 320 and width 80. Any failure returns Rect.Empty, which callers
        /// take as no match.
        /// </summary>
        protected Rect CalcStringLocation(Rect rect, string sAll, int pos, int len)
        {
            int left = 0, top = 0, width = 0, height = 0;
            try
            {
                // Font size in points comes from the line height: 75% of the height in pixels,
                // times 72/96. A 20-pixel line gives 11.25, which rounds to 11.
                double fixedFontSize = (rect.Height * 0.75 / 96.0 * 72.0);
                using (Font f = new System.Drawing.Font(SystemFonts.DefaultFont.Name, (int)(fixedFontSize + 0.5)))
                using (Bitmap scratch = new Bitmap((int)rect.Width, (int)rect.Height))
                using (Graphics graph = Graphics.FromImage(scratch))
                {
                    System.Drawing.Size sh = TextRenderer.MeasureText(graph, sAll.Substring(0, pos), f, (new System.Drawing.Size(0, 0)), TextFormatFlags.NoPadding);
                    System.Drawing.Size sm = TextRenderer.MeasureText(graph, sAll.Substring(pos, len), f, (new System.Drawing.Size(0, 0)), TextFormatFlags.NoPadding);
                    System.Drawing.Size st = TextRenderer.MeasureText(graph, sAll.Substring(pos + len), f, (new System.Drawing.Size(0, 0)), TextFormatFlags.NoPadding);
                    double w = sh.Width + sm.Width + st.Width;
                    left = (int)(rect.Left + rect.Width * (sh.Width / w));
                    top = (int)rect.Top;
                    width = (int)((rect.Width) * (sm.Width / w));
                    height = (int)rect.Height;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return Rect.Empty;
            }
            return new Rect(left, top, width, height);
        }

        /// <summary>
        /// Each array is one line of text pieces with their locations. The occurrence count runs
        /// across lines, so iOccurrence = 2 can be the first match in the second line.
        /// </summary>
        protected Rect TextRectExactly(List<StringWithLocation[]> contents, string sText, Common.TextMatchRule iRule, int iOccurrence = 1)
        {
            int iOccCur = 0;
            foreach (StringWithLocation[] swlArray in contents)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < swlArray.Length; i++)
                {
                    sb.Append(swlArray[i].str);
                }
                Range range = TextMatchPosition(sb.ToString(), sText, iRule, ref iOccCur, iOccurrence);
                if (range.pos >= 0 && iOccCur >= iOccurrence)
                {
                    int accuLen = 0;
                    int i = 0;
                    // Finds the piece where the match starts and the piece where it ends. Pieces
                    // "ab", "cde" and "fg" with a match at 3 of length 3 give start piece 1
                    // (startIndex 2) and end piece 2. The measured text is then "cdefg", with the
                    // match at 1.
                    for (; i < swlArray.Length; i++)
                    {
                        if (accuLen + swlArray[i].str.Length > range.pos)
                        {
                            break;
                        }
                        accuLen += swlArray[i].str.Length;
                    }
                    int startIndex = accuLen;
                    int start = i;
                    for (; i < swlArray.Length; i++)
                    {
                        if (accuLen + swlArray[i].str.Length >= range.pos + range.len)
                        {
                            break;
                        }
                        accuLen += swlArray[i].str.Length;
                    }
                    int end = i;
                    StringBuilder sbln = new StringBuilder();
                    for (i = start; i <= end; i++)
                    {
                        sbln.Append(swlArray[i].str);
                    }
                    // The box spans from the start piece's top-left to the end piece's
                    // bottom-right, and is then narrowed to the match.
                    Rect rect = new Rect(new System.Windows.Point(swlArray[start].loc.X, swlArray[start].loc.Y), new System.Windows.Point(swlArray[end].loc.Right, swlArray[end].loc.Bottom));
                    return CalcStringLocation(rect, sbln.ToString(), range.pos - startIndex, range.len);
                }
            }
            return Rect.Empty;
        }

        public virtual void TextHover(string sText, string sRule = "instr", int iOccurrence = 1,
            int iTimeOut = Common.DEFAULT_TIMEOUT, string option = null)
        {
            Logger.Instance.D(CLASS_NAME, "Enter TextHover.");
            Common.TextMatchRule iRule;
            Enum.TryParse<Common.TextMatchRule>(sRule, out iRule);
            int iOccCur = 0;
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);

            int left, top, width, height;

            Rect bRect = _uiaElement.Current.BoundingRectangle;
            left = (int)bRect.X;
            top = (int)bRect.Y;
            width = (int)bRect.Width;
            height = (int)bRect.Height;

            if (_accObject == null)//default implement
            {
                object patternObj = null;
                if (_uiaElement.TryGetCurrentPattern(TextPattern.Pattern, out patternObj))
                {
                    TextPattern tp = (TextPattern)patternObj;
                    string fullText = tp.DocumentRange.GetText(-1);
                    Range range = TextMatchPosition(fullText, sText, iRule, ref iOccCur, iOccurrence);
                    if (range.pos >= 0 && iOccCur >= iOccurrence)
                    {
                        TextPatternRange tpr = tp.DocumentRange.Clone();
                        tpr.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, range.pos);
                        tpr.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, range.pos + range.len - fullText.Length);
                        Rect[] rectArray = tpr.GetBoundingRectangles();
                        if (rectArray.Length != 0)
                        {
                            // set focus
                            if (optArgs.bSetForeground)
                            {
                                SetForeground();
                            }
                            Rect bText = new Rect(rectArray[0].TopLeft, rectArray[rectArray.Length - 1].BottomRight);
                            Point cliPnt = CalcPointOffset(bText, optArgs);
                            HoverSimulateOrMessage((int)cliPnt.X, (int)cliPnt.Y, optArgs);
                        }
                    }
                    UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                    return;
                }
            }
            else
            {
                var aclLoc = _accLocation;
                left = aclLoc.X;
                top = aclLoc.Y;
                width = aclLoc.Width;
                height = aclLoc.Height;
            }

            Rect windowRect = AutomationElement.FromHandle(_currentHandle).Current.BoundingRectangle;
            left -= (int)windowRect.X;
            top -= (int)windowRect.Y;

            List<StringWithLocation[]> contents = GetRectStringLocation(_currentHandle, left, top, width, height);
            Rect bInRect = TextRectExactly(contents, sText, iRule, iOccurrence);
            if (!bInRect.Equals(Rect.Empty))
            {
                // set focus
                if (optArgs.bSetForeground)
                {
                    SetForeground();
                }
                Point cliPnt = CalcPointOffset(bInRect, optArgs);
                HoverSimulateOrMessage((int)cliPnt.X, (int)cliPnt.Y, optArgs);
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        public virtual string TextFind(string sText, string sRule = "instr", int iOccurrence = 1,
            int iTimeOut = Common.DEFAULT_TIMEOUT, string option = null)
        {
            Common.TextMatchRule iRule;
            Enum.TryParse<Common.TextMatchRule>(sRule, out iRule);
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            int iOccCur = 0;

            int left, top, width, height;

            Rect bRect = _uiaElement.Current.BoundingRectangle;
            left = (int)bRect.X;
            top = (int)bRect.Y;
            width = (int)bRect.Width;
            height = (int)bRect.Height;

            if (_accObject == null)//default implement
            {
                object patternObj = null;
                if (_uiaElement.TryGetCurrentPattern(TextPattern.Pattern, out patternObj))
                {
                    TextPattern tp = (TextPattern)patternObj;
                    string fullText = tp.DocumentRange.GetText(-1);
                    Range range = TextMatchPosition(fullText, sText, iRule, ref iOccCur, iOccurrence);
                    if (range.pos >= 0 && iOccCur >= iOccurrence)
                    {
                        // When the text is found through TextPattern, the selector is the
                        // element's own, because the text belongs to it.
                        return makeUIASelector(_uiaElement, null);
                    }
                    UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                    return "{}";
                }
            }
            else
            {
                var aclLoc = _accLocation;
                left = aclLoc.X;
                top = aclLoc.Y;
                width = aclLoc.Width;
                height = aclLoc.Height;
            }

            Rect windowRect = AutomationElement.FromHandle(_currentHandle).Current.BoundingRectangle;
            left -= (int)windowRect.X;
            top -= (int)windowRect.Y;

            List<StringWithLocation[]> contents = GetRectStringLocation(_currentHandle, left, top, width, height);
            Rect bInRect = TextRectExactly(contents, sText, iRule, iOccurrence);
            if (!bInRect.Equals(Rect.Empty))
            {
                UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                if (_accObject == null)
                {
                    // Takes the element drawn one pixel inside the match's top-left corner.
                    return makeUIASelector(AutomationElement.FromPoint(new Point(bInRect.X + 1, bInRect.Y + 1)));
                }
                else
                {
                    SystemAccessibleObject xObj = SystemAccessibleObject.FromPoint((int)bInRect.X + 1, (int)bInRect.Y + 1);
                    return makeUIASelector(_uiaElement, xObj);
                }
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return "{}";
        }

        public virtual bool TextExists(string sText, string sRule = "instr", int iOccurrence = 1,
            int iTimeOut = Common.DEFAULT_TIMEOUT, string option = null)
        {
            Common.TextMatchRule iRule;
            Enum.TryParse<Common.TextMatchRule>(sRule, out iRule);
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            int iOccCur = 0;
            // The occurrence count runs across all lines, so iOccurrence counts matches in the
            // whole text, not per line.
            foreach (string text in GetElementTextArray(_uiaElement, _accObject))
            {
                if (TextMatchPosition(text, sText, iRule, ref iOccCur, iOccurrence).pos >= 0 && iOccCur >= iOccurrence)
                {
                    UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                    return true;
                }
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return false;
        }

        public virtual string TextGet(int iTimeOut = Common.DEFAULT_TIMEOUT, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            string[] arrText = GetElementTextArray(_uiaElement, _accObject);
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            if (arrText.Length == 1)
            {
                return arrText[0];
            }
            // Lines are joined with CRLF. Pieces within a line from the word-location route are
            // tab-separated.
            return string.Join("\r\n", arrText);
        }

        /// <summary>
        /// exactly compares with ordinal equality and instr with culture-sensitive IndexOf, both
        /// case-sensitive. Any other rule is a case-sensitive regex, unlike TextMatchPosition,
        /// which ignores case.
        /// </summary>
        protected bool TextIsMatched(string txt, string sText, Common.TextMatchRule iRule)
        {
            bool rc = false;
            if (iRule == Common.TextMatchRule.exactly)
            {
                if (txt.Equals(sText))
                {
                    rc = true;
                }
            }
            else if (iRule == Common.TextMatchRule.instr)
            {
                if (txt.IndexOf(sText) != -1)
                {
                    rc = true;
                }
            }
            else
            {
                if (Regex.IsMatch(txt, sText))
                {
                    rc = true;
                }
            }
            return rc;
        }

        protected struct Range
        {
            public int pos;
            public int len;
            public Range(int p, int l)
            {
                pos = p;
                len = l;
            }
        }

        /// <summary>
        /// Finds the iOccDest-th match, counting on from the value iOccCur already holds so a
        /// caller can continue across lines. With fewer matches, pos is the last match found (or
        /// -1) and iOccCur stays below iOccDest, which is why callers test both. instr uses plain
        /// search, exactly compares the whole text, and any other rule is a case-insensitive regex.
        /// </summary>
        protected Range TextMatchPosition(string txt, string sText, Common.TextMatchRule iRule, ref int iOccCur, int iOccDest)
        {
            int pos = -1;
            int len = 0;
            if (iRule == Common.TextMatchRule.instr)
            {
                // Search resumes after the previous match, so matches never overlap: "aaaa" holds
                // two "aa".
                for (int i = 0; ((pos = txt.IndexOf(sText, i)) >= 0); i = pos + sText.Length)
                {
                    len = sText.Length;
                    ++iOccCur;
                    if (iOccCur == iOccDest)
                        break;
                }
            }
            else if (iRule == Common.TextMatchRule.exactly)
            {
                if (txt.Equals(sText))
                {
                    pos = 0;
                    len = txt.Length;
                    ++iOccCur;
                }
            }
            else
            {
                // An invalid pattern throws ArgumentException to the caller.
                Regex reg = new Regex(sText, RegexOptions.IgnoreCase);
                for (Match mc = reg.Match(txt); mc.Success; mc = mc.NextMatch())
                {
                    pos = mc.Index;
                    len = mc.Length;
                    ++iOccCur;
                    if (iOccCur == iOccDest)
                        break;
                }
            }
            return new Range(pos, len);
        }

        /// <summary>
        /// Sources are tried in order: TextPattern, then a non-empty ValuePattern value, then the
        /// accessible Value, and otherwise the text pieces read from the window area. Multi-line
        /// text splits on CRLF, CR or LF and keeps empty lines.
        /// </summary>
        private string[] GetElementTextArray(AutomationElement e, SystemAccessibleObject acc = null)
        {
            int left, top, width, height;

            Rect bRect = e.Current.BoundingRectangle;
            Console.WriteLine(bRect);
            left = (int)bRect.X;
            top = (int)bRect.Y;
            width = (int)bRect.Width;
            height = (int)bRect.Height;

            if (acc == null)//default implement
            {
                object patternObj = null;
                if (e.TryGetCurrentPattern(TextPattern.Pattern, out patternObj))
                {
                    return ((TextPattern)patternObj).DocumentRange.GetText(-1/*TextPattern.MaxSize*/).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                }
                else if (e.TryGetCurrentPattern(ValuePattern.Pattern, out patternObj) && patternObj is ValuePattern)
                {
                    ValuePattern vp = patternObj as ValuePattern;
                    if (!string.IsNullOrEmpty(vp.Current.Value))
                        return new string[] { vp.Current.Value };
                }
            }
            else
            {
                try
                {
                    var aclLoc = acc.Location;
                    left = aclLoc.X;
                    top = aclLoc.Y;
                    width = aclLoc.Width;
                    height = aclLoc.Height;
                    // A failing accessible call is ignored. Reading then falls through to the
                    // window area, using whatever location had been reached.
                    if (!string.IsNullOrEmpty(acc.Value))
                        return (acc.Value).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                }
                catch (Exception)
                {

                }
            }

            Rect windowRect = AutomationElement.FromHandle(_currentHandle).Current.BoundingRectangle;
            left -= (int)windowRect.X;
            top -= (int)windowRect.Y;

            List<string> rt = new List<string>();

            List<StringWithLocation[]> contents = GetRectStringLocation(_currentHandle, left, top, width, height);
            foreach (StringWithLocation[] swlArray in contents)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < swlArray.Length; i++)
                {
                    Logger.Instance.D(CLASS_NAME, "###" + swlArray[i].str);
                    sb.Append(swlArray[i].str);
                    if (i != swlArray.Length - 1)
                        sb.Append("\t");
                }
                rt.Add(sb.ToString());
            }

            return rt.ToArray();
        }

        private List<StringWithLocation[]> GetRectStringLocation(IntPtr hWnd, int x, int y, int w, int h)
        {
            return GetWordObject.Instance.GetRectStringLocationRemote(hWnd, x, y, w, h);
        }

        /// <summary>
        /// Get text
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private string GetElementText(AutomationElement e)
        {
            // Tries Value first, then the document text, then the Name. Any failure yields an
            // empty string.
            try
            {
                object patternObj = null;
                if (e.TryGetCurrentPattern(ValuePattern.Pattern, out patternObj))
                {
                    ValuePattern vp = ((ValuePattern)patternObj);
                    return vp.Current.Value;
                }
                else if (e.TryGetCurrentPattern(TextPattern.Pattern, out patternObj))
                {
                    return ((TextPattern)e.GetCurrentPattern(TextPattern.Pattern)).DocumentRange.GetText(-1);
                }
                else
                {
                    return e.Current.Name;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Returns a JSON array of selector strings, one per direct child. Each child selector is
        /// this element's selector with one entry appended: a window entry when the child has a
        /// native window, or a control entry otherwise. Any failure returns "[]", because the
        /// joined list is added only after the loop completes.
        /// </summary>
        public virtual string UiElementGetChildren(string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            StringBuilder sb = new StringBuilder("[");
            if (_accObject == null)
            {
                try
                {
                    // UIA
                    List<string> kidsSelector = new List<string>();

                    JObject myJson = JObject.Parse(makeUIASelector(_uiaElement));// clone
                    foreach (AutomationElement kid in _uiaElement.FindAll(TreeScope.Children, Condition.TrueCondition))
                    {
                        JObject aKidJson = (JObject)myJson.DeepClone();
                        IntPtr hWnd = new IntPtr(kid.Current.NativeWindowHandle);
                        if (hWnd != IntPtr.Zero)
                        {
                            WindowDescription wdesc = new WindowDescription(hWnd, false);//fast
                            // selector window array
                            List<IntPtr> sibWnds = DesktopUtils.FindChildren(new IntPtr(_uiaElement.Current.NativeWindowHandle), wdesc.cls, wdesc.title);
                            JObject aWindowJson = new JObject();
                            if (!string.IsNullOrEmpty(wdesc.cls))
                            {
                                aWindowJson["cls"] = wdesc.cls;
                            }
                            if (!string.IsNullOrEmpty(wdesc.title))
                            {
                                aWindowJson["title"] = wdesc.title;
                            }
                            // aaname is written only when no sibling with the same class and title
                            // shares it, so it can tell siblings apart.
                            if (!string.IsNullOrEmpty(wdesc.aaname) && DesktopUtils.IsUniqueAAName(sibWnds, wdesc.aaname))
                            {
                                aWindowJson["aaname"] = Common.Encode(wdesc.aaname);
                            }
                            if (!string.IsNullOrEmpty(wdesc.ctrlname))
                            {
                                aWindowJson["ctrlname"] = Common.Encode(wdesc.ctrlname);
                            }
                            if (wdesc.ctrlid > 0)
                            {
                                aWindowJson["ctrlid"] = wdesc.ctrlid;
                            }
                            // This is the position among siblings with the same class and title. A
                            // position of 0, or -1 when not found, writes no idx.
                            wdesc.index = sibWnds.IndexOf(hWnd);
                            if (wdesc.index > 0)
                            {
                                aWindowJson["idx"] = wdesc.index;
                            }
                            ((JArray)aKidJson["wnd"]).Add(aWindowJson);
                        }
                        else
                        {
                            OldControlDescription ctrlDesc = new OldControlDescription(kid);
                            JObject aCtrlJson = new JObject();
                            aCtrlJson["cid"] = ctrlDesc.cid;
                            if (!string.IsNullOrEmpty(ctrlDesc.name))
                            {
                                aCtrlJson["name"] = Common.Encode(ctrlDesc.name);
                            }
                            // An automation id is taken as distinguishing, so idx is computed only
                            // when there is none.
                            if (!string.IsNullOrEmpty(ctrlDesc.autoId))
                            {
                                aCtrlJson["aid"] = Common.Encode(ctrlDesc.autoId);
                            }
                            else
                            {
                                // selector control array
                                List<AutomationElement> sibCtrls = DesktopUtils.UIAControlFindChildren(_uiaElement, ctrlDesc.cid, ctrlDesc.name, ctrlDesc.autoId);
                                ctrlDesc.index = sibCtrls.IndexOf(kid);
                                if (ctrlDesc.index > 0)
                                {
                                    aCtrlJson["idx"] = ctrlDesc.index;
                                }
                            }
                            if (aKidJson["ctrl"] == null)
                            {
                                aKidJson["ctrl"] = new JArray(aCtrlJson);
                            }
                            else
                            {
                                ((JArray)aKidJson["ctrl"]).Add(aCtrlJson);
                            }
                        }
                        kidsSelector.Add(JsonConvert.SerializeObject(aKidJson));
                    }
                    sb.Append(string.Join(",", kidsSelector));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            else
            {
                // AA
                try
                {
                    List<string> kidsSelector = new List<string>();
                    foreach (SystemAccessibleObject kid in this._accObject.Children)
                    {
                        kidsSelector.Add(makeUIASelector(_uiaElement, kid));
                    }
                    sb.Append(string.Join(",", kidsSelector));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            sb.Append("]");
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return sb.ToString();
        }

        public virtual bool UiElementGetCheck(string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            if (_accObject == null)
            {
                object patternObj = null;
                if (_uiaElement.TryGetCurrentPattern(TogglePattern.Pattern, out patternObj))
                {
                    // Only On counts as checked. Off and Indeterminate both read as false.
                    return ((TogglePattern)patternObj).Current.ToggleState == ToggleState.On;
                }
            }
            else
            {
                // Bit 0x10 of the accessible state is what this class reads as checked.
                return (((_accObject.State & 0x00000010) == 0x00000010));
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            // Also returns false when the element has no TogglePattern.
            return false;
        }

        public virtual void UiElementSetCheck(bool bCheck = true, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            if (_accObject == null)
            {
                // Maybe not accurate.
                object patternObj = null;
                if (_uiaElement.TryGetCurrentPattern(TogglePattern.Pattern, out patternObj))
                {
                    TogglePattern tp = (TogglePattern)patternObj;
                    if (bCheck)
                    {
                        // Toggles only when the state differs, so repeated calls leave a two-state
                        // control unchanged. When unchecking, an Indeterminate control is left as
                        // it is.
                        if (tp.Current.ToggleState != ToggleState.On)
                        {
                            tp.Toggle();
                        }
                    }
                    else
                    {
                        if (tp.Current.ToggleState == ToggleState.On)
                        {
                            tp.Toggle();
                        }
                    }
                }
                else if (_uiaElement.TryGetCurrentPattern(SelectionItemPattern.Pattern, out patternObj))
                {
                    // For selectable items, Select checks and RemoveFromSelection unchecks.
                    SelectionItemPattern tp = (SelectionItemPattern)patternObj;
                    if (bCheck)
                    {
                        if (!tp.Current.IsSelected)
                        {
                            tp.Select();
                        }
                    }
                    else
                    {
                        if (tp.Current.IsSelected)
                        {
                            tp.RemoveFromSelection();
                        }
                    }
                }
            }
            else
            {
                int accState = _accObject.State;
                if (bCheck != ((accState & 0x00000010) == 0x00000010))
                {
                    // Accessible objects are toggled with a default MouseAction, and only when the
                    // checked bit differs from bCheck.
                    MouseAction();
                }
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        public virtual string UiElementGetSelect(string sMode = "text", string option = null)
        {
            Common.SelectionMode iType;
            Enum.TryParse<Common.SelectionMode>(sMode, out iType);

            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);

            // The list is the element itself, the first List child of a ComboBox, or the parent
            // list or the parent combo box's list when the element is an item. Indexes are
            // positions among all children of that list, so non-item children also take a number.
            if (_accObject == null)
            {
                AutomationElementCollection collection = null;
                if (_uiaElement.Current.ControlType == ControlType.List)
                {
                    collection = _uiaElement.FindAll(TreeScope.Children, Condition.TrueCondition);
                }
                else if (_uiaElement.Current.ControlType == ControlType.ComboBox)
                {
                    collection = _uiaElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List))
                        .FindAll(TreeScope.Children, Condition.TrueCondition);//ListItem SubTree
                }
                else
                {
                    AutomationElement parentEle = TreeWalker.ControlViewWalker.GetParent(_uiaElement);
                    if (parentEle.Current.ControlType == ControlType.List || parentEle.Current.ControlType == ControlType.ComboBox)
                    {
                        AutomationElement lstEle = parentEle;
                        if (parentEle.Current.ControlType == ControlType.ComboBox)
                        {
                            lstEle = parentEle.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List));
                        }
                        collection = lstEle.FindAll(TreeScope.Children, Condition.TrueCondition); //ListItem SubTree
                    }
                }
                if (collection != null)
                {
                    JArray selects = new JArray();
                    for (int i = 0; i < collection.Count; i++)
                    {
                        object patternObj = null;
                        if (collection[i].TryGetCurrentPattern(SelectionItemPatternIdentifiers.Pattern, out patternObj))
                        {
                            if ((patternObj as SelectionItemPattern).Current.IsSelected)
                            {
                                if (iType == Common.SelectionMode.index)
                                {
                                    selects.Add(i);
                                }
                                else
                                {
                                    // text and value both report the item's Name in the UIA route.
                                    selects.Add(collection[i].Current.Name);
                                }
                            }
                        }
                    }
                    UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                    return JsonConvert.SerializeObject(selects);
                }
            }
            else
            {
                try
                {
                    JArray selects = new JArray();
                    SystemAccessibleObject listObj = _accObject;
                    if (listObj.RoleIndex != (int)Common.ControlType.List && listObj.RoleIndex != (int)Common.ControlType.ComboBox)
                    {
                        // An item climbs to its parent to read the selection.
                        listObj = _accObject.Parent;//item → list
                    }
                    if (listObj != null)
                    {
                        SystemAccessibleObject[] selobjs = listObj.SelectedObjects;
                        if (iType == Common.SelectionMode.index)
                        {
                            List<string> selnames = new List<string>();
                            foreach (SystemAccessibleObject so in selobjs)
                            {
                                selnames.Add(so.Name);
                            }
                            int i = 0;
                            // Index mode matches by name, so every child sharing a selected item's
                            // name is reported.
                            foreach (SystemAccessibleObject so in listObj.Children)
                            {
                                if (selnames.Contains(so.Name))
                                {
                                    selects.Add(i);
                                }
                                ++i;
                            }
                        }
                        else if (iType == Common.SelectionMode.value)
                        {
                            foreach (SystemAccessibleObject so in selobjs)
                            {
                                selects.Add(so.Value);
                            }
                        }
                        else
                        {
                            foreach (SystemAccessibleObject so in selobjs)
                            {
                                selects.Add(so.Name);
                            }
                        }
                        UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                        return JsonConvert.SerializeObject(selects);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            // When no list is found, or an accessible call fails, the result is an empty JSON
            // array.
            return "[]";
        }

        /// <summary>
        /// arrItem is a single index or name, or a JSON array of them when it starts with "[".
        /// Select clears any other selection first, so when several items match, only the last one
        /// processed stays selected.
        /// </summary>
        public virtual void UiElementSetSelect(string arrItem, string sMode = "text", string option = null)
        {
            Common.SelectionMode iType;
            Enum.TryParse<Common.SelectionMode>(sMode, out iType);

            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);

            bool bResult = false;
            try
            {
                if (_accObject == null)
                {
                    AutomationElement parent = null;
                    if (_uiaElement.Current.ControlType == ControlType.List)
                    {
                        parent = _uiaElement;
                    }
                    else if (_uiaElement.Current.ControlType == ControlType.ComboBox)
                    {
                        parent = _uiaElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List));
                    }
                    else
                    {
                        AutomationElement parentEle = TreeWalker.ControlViewWalker.GetParent(_uiaElement);
                        if (parentEle.Current.ControlType == ControlType.List || parentEle.Current.ControlType == ControlType.ComboBox)
                        {
                            parent = parentEle;
                            if (parentEle.Current.ControlType == ControlType.ComboBox)
                            {
                                parent = parentEle.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List));
                            }
                        }
                    }
                    AutomationElementCollection items = null;
                    if (parent != null)
                    {
                        items = parent.FindAll(TreeScope.Children, Condition.TrueCondition);
                    }
                    else
                    {
                        PropertyCondition pc = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem);
                        // With no list around the element, every ListItem in its subtree is a
                        // candidate.
                        items = _uiaElement.FindAll(TreeScope.Subtree, pc);
                    }

                    if (iType == Common.SelectionMode.index)
                    {
                        List<int> lst = new List<int>();
                        if (!arrItem.StartsWith("["))
                        {
                            lst.Add(int.Parse(arrItem));
                        }
                        else
                        {
                            lst = JArray.Parse(arrItem).ToObject<List<int>>();
                        }
                        for (int i = 0; i < items.Count; i++)
                        {
                            object patternObj = null;
                            if (lst.Contains(i) && items[i].TryGetCurrentPattern(SelectionItemPatternIdentifiers.Pattern, out patternObj))
                            {
                                (patternObj as SelectionItemPattern).Select();
                                bResult = true;
                            }
                        }
                    }
                    else
                    {
                        List<string> lst = new List<string>();
                        if (!arrItem.StartsWith("["))
                        {
                            lst.Add(arrItem);
                        }
                        else
                        {
                            lst = JArray.Parse(arrItem).ToObject<List<string>>();
                        }
                        for (int i = 0; i < items.Count; i++)
                        {
                            if (lst.Contains(items[i].Current.Name))
                            {
                                object patternObj = null;
                                if (items[i].TryGetCurrentPattern(SelectionItemPatternIdentifiers.Pattern, out patternObj))
                                {
                                    (patternObj as SelectionItemPattern).Select();
                                }
                                // In text mode a name match counts as success even if the item
                                // cannot be selected.
                                bResult = true;
                            }
                        }
                    }
                }
                else
                {
                    // Selection for accessible objects is done by DesktopUtils, using the mode's
                    // numeric value.
                    DesktopUtils.AAElementSelectItemsWrapper(_currentHandle, _accObject.IAccessible, _accObject.ChildID, arrItem, (int)iType);
                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            // Any exception, including a bad index string, also ends in this exception.
            if (!bResult)
            {
                throw new Exception("Item not exist.");
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        public virtual string UiElementGetAttribute(string sAttribute, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return "";
        }

        public virtual void UiElementSetAttribute(string sAttribute, string sValue, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        public virtual string UiElementGetValue(string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            string sVal = "";
            if (_accObject == null)
            {
                sVal = GetElementText(_uiaElement);
            }
            else
            {
                try
                {
                    if ((int)Common.ControlType.Text == _accObject.RoleIndex || !string.IsNullOrEmpty(_accObject.Value))
                    {
                        sVal = _accObject.Value;
                        UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                        return sVal;
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    // value whitch updated when focus exchanged. empty before.
                    string sTxt;
                    DesktopUtils.AAElementGetText2Wrapper(_currentHandle, _accObject.IAccessible, _accObject.ChildID, out sTxt);
                    if (!string.IsNullOrEmpty(sTxt))
                    {
                        sVal = sTxt;
                    }
                    else
                    {
                        sVal = _accObject.Name;
                    }
                }
                catch (Exception)
                {
                }
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return sVal;
        }

        public virtual void UiElementSetValue(string sValue, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            // Always types with message input, clearing first, at 20 ms per character, whatever
            // simulate mode the option asks for.
            KeyboardInputText(sValue, true, 20, 1000, "{\"sSimulate\":\"message\"}");
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        /// <summary>
        /// Returns {x,y,width,height}. "parent" makes x and y relative to the control-view parent,
        /// and "root" makes them relative to the main window. Any other value leaves screen
        /// coordinates. An element at screen (300,250) inside a parent at (200,200) reports x 100
        /// and y 50.
        /// </summary>
        public virtual string UiElementGetRect(string sRelative = "parent", string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);

            int left, top, width, height;

            if (_accObject == null)
            {
                Rect cRect = new Rect(_uiaElement.Current.BoundingRectangle.Left, _uiaElement.Current.BoundingRectangle.Top, _uiaElement.Current.BoundingRectangle.Width, _uiaElement.Current.BoundingRectangle.Height);
                left = (int)cRect.X;
                top = (int)cRect.Y;
                width = (int)cRect.Width;
                height = (int)cRect.Height;
                if (sRelative == "parent")
                {
                    AutomationElement parent = TreeWalker.ControlViewWalker.GetParent(_uiaElement);
                    if (parent != null)
                    {
                        Rect baseRect = new Rect(parent.Current.BoundingRectangle.Left, parent.Current.BoundingRectangle.Top, parent.Current.BoundingRectangle.Width, parent.Current.BoundingRectangle.Height);
                        left -= (int)baseRect.X;
                        top -= (int)baseRect.Y;
                    }
                }
            }
            else
            {
                var aclLoc = _accLocation;
                left = aclLoc.X;
                top = aclLoc.Y;
                width = aclLoc.Width;
                height = aclLoc.Height;
                if (sRelative == "parent")
                {
                    try
                    {
                        // If the parent or its location cannot be read, screen coordinates are
                        // returned.
                        var parLoc = _accObject.Parent.Location;
                        left -= parLoc.X;
                        top -= parLoc.Y;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            if (sRelative == "root")
            {
                Rect baseRect = AutomationElement.FromHandle(_mainWindowHandle).Current.BoundingRectangle;
                left -= (int)baseRect.X;
                top -= (int)baseRect.Y;
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return JsonConvert.SerializeObject(new JObject() { { "x", left }, { "y", top }, { "width", width }, { "height", height } });
        }

        public virtual void UiElementScreenShot(string sFile, string sMode = "content", string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            if (_accObject == null)
            {
                // Captures the element's screen area, so anything covering it ends up in the
                // image.
                ShotAll(sFile, _mainWindowHandle, new Rect(_uiaElement.Current.BoundingRectangle.Left, _uiaElement.Current.BoundingRectangle.Top, _uiaElement.Current.BoundingRectangle.Width, _uiaElement.Current.BoundingRectangle.Height));
            }
            else
            {
                var aclLoc = _accLocation;
                ShotAll(sFile, _mainWindowHandle, new Rect(aclLoc.Left, aclLoc.Top, aclLoc.Width, aclLoc.Height));
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        public virtual string UiElementDataScrap(string objExtractMetaData, string option = null)
        {
            // Uses the first Table in the subtree. Each direct child becomes a row and each of
            // that row's children a cell, taking the value when there is one and the Name
            // otherwise. With no table the result is "[]".
            AutomationElement eleTable = _uiaElement.FindFirst(TreeScope.Subtree,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Table));
            if (eleTable != null)
            {
                JArray table = new JArray();
                AutomationElementCollection rows = eleTable.FindAll(TreeScope.Children, Condition.TrueCondition);
                foreach (AutomationElement row in rows)
                {
                    JArray one = new JArray();
                    AutomationElementCollection cells = row.FindAll(TreeScope.Children, Condition.TrueCondition);
                    foreach (AutomationElement cell in cells)
                    {
                        object patternObj = null;
                        if (cell.TryGetCurrentPattern(ValuePattern.Pattern, out patternObj))
                        {
                            one.Add(((ValuePattern)patternObj).Current.Value);
                        }
                        else
                        {
                            one.Add(cell.Current.Name);
                        }
                    }
                    table.Add(one);
                }
                return JsonConvert.SerializeObject(table);
            }
            return "[]";
        }

        /// <summary>
        /// Climbs upLevels levels. Accessible objects climb first and stop at a window boundary or
        /// a Window role. The remaining levels climb the UIA element in the content view, stopping
        /// at the desktop root.
        /// </summary>
        public virtual string UiElementGetAncestor(int upLevels, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            AutomationElement ancestor = _uiaElement;
            SystemAccessibleObject accAncestor = _accObject;

            if (_accObject != null)
            {
                // AA
                try
                {
                    SystemAccessibleObject accParent;
                    // The decrement happens before each step, so the level on which the accessible
                    // climb breaks off counts as used. Climbing 1 of 3 levels leaves 1 level, not
                    // 2, for UIA. After a full accessible climb the counter is -1 and the UIA
                    // element stays unchanged.
                    while (accAncestor != null && upLevels-- > 0)
                    {
                        accParent = null;
                        try
                        {
                            accParent = accAncestor.Parent;
                        }
                        catch (Exception)
                        {
                            break;
                        }
                        if (accParent == null || accAncestor.Window != accParent.Window || accParent.RoleIndex == (int)Common.ControlType.Window)
                        {
                            break;
                        }
                        accAncestor = accParent;
                    }

                }
                catch (Exception)
                {
                }
            }

            // Any level left over drops the accessible object, so the selector is built from the
            // UIA ancestor alone.
            if (upLevels > 0)
            {
                accAncestor = null;
            }

            try
            {
                TreeWalker tw = TreeWalker.ContentViewWalker;
                while (upLevels-- > 0)
                {
                    if (ancestor == AutomationElement.RootElement)
                    {
                        break;
                    }
                    AutomationElement parent = tw.GetParent(ancestor);
                    if (parent == null)
                    {
                        break;
                    }
                    ancestor = parent;
                }
            }
            catch (Exception)
            {
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return makeUIASelector(ancestor, accAncestor);
        }

        /// <summary>
        /// Does nothing when the foreground window is already this element's window or its main
        /// window.
        /// </summary>
        protected void SetForeground()
        {
            IntPtr current = User32.GetForegroundWindow();
            if (current != _currentHandle && current != _mainWindowHandle)
            {
                try
                {
                    int ct = Kernel32.GetCurrentThreadId();//CurrentThreadID
                    int pid = 0;
                    int th = User32.GetWindowThreadProcessId(current, out pid);
                    // Attaching to the foreground window's thread lets SetForegroundWindow take
                    // effect from this process. It is detached straight away, and the 100 ms wait
                    // gives the window time to come forward.
                    User32.AttachThreadInput((IntPtr)ct, (IntPtr)th, 1);
                    User32.SetForegroundWindow(_mainWindowHandle);//detach at once, maybe not ready
                    User32.AttachThreadInput((IntPtr)ct, (IntPtr)th, 0);
                    UIRobot.InterruptibleDelay(100);//wait ready
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
        }

        /// <summary>
        /// Brings the window forward, then copies the given screen rectangle from the desktop. A
        /// zero width or height makes the Bitmap constructor throw ArgumentException. A path ending
        /// in a separator saves as 0.png in that folder, and the image format follows the file
        /// extension.
        /// </summary>
        public void ShotAll(string sFile, IntPtr baseHandle, Rect boundingRect)
        {
            SetForeground();

            string dirPath = Path.GetDirectoryName(sFile);
            if (dirPath != null && dirPath.Length > 0 && !Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }
            string fileName = Path.GetFileName(sFile);
            if (fileName == null || fileName.Length == 0)
            {
                fileName = "0.png";
            }

            // New a Bitmap and .... image for screenshot. 
            Bitmap shotImage = new Bitmap((int)boundingRect.Width, (int)boundingRect.Height);

            using (Graphics g = Graphics.FromImage(shotImage))
            {
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                // The desktop DC covers the screen, and CAPTUREBLT also copies layered windows.
                Graphics desktop = Graphics.FromHwnd(IntPtr.Zero);
                IntPtr dc1 = desktop.GetHdc();

                // call GDI32 function BitBlt to load the screen. 
                GDI32.BitBlt(g.GetHdc() /*hCaptureDC*/, 0, 0, (int)boundingRect.Width, (int)boundingRect.Height,
                dc1/*hDeskTopDC*/, (int)boundingRect.Left, (int)boundingRect.Top, 0x40CC0020 /*SRCCOPY | CAPTUREBLT*/);

                // Until ReleaseHdc is called, neither Graphics object can be used for anything
                // else.
                g.ReleaseHdc();
                desktop.ReleaseHdc();
                desktop.Dispose();
            }
            shotImage.Save(Path.Combine(dirPath, fileName), Common.GuessImageFormat(fileName));
            shotImage.Dispose();
        }

        /// <summary>
        /// Copies an iWidth x iHeight area whose top-left is (iLeft, iTop) from the element's
        /// top-left, read through the main window's DC. The screen position becomes window-DC
        /// coordinates by subtracting the window rectangle. An element at (500,300), with offset
        /// (10,5), in a window at (400,200) reads from (110,105).
        /// </summary>
        public void Shot(int iTop, int iLeft, int iWidth, int iHeight, string imagePath)
        {
            string dirPath = Path.GetDirectoryName(imagePath);
            if (dirPath != null && dirPath.Length > 0 && !Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }
            string fileName = Path.GetFileName(imagePath);
            if (fileName == null || fileName.Length == 0)
            {
                fileName = "0.png";
            }
            Rect sRect = new Rect(_uiaElement.Current.BoundingRectangle.Left, _uiaElement.Current.BoundingRectangle.Top, _uiaElement.Current.BoundingRectangle.Width, _uiaElement.Current.BoundingRectangle.Height);
            System.Drawing.Point sLocation = new System.Drawing.Point((int)(sRect.Left + iLeft), (int)(sRect.Top + iTop));

            User32.RECT rct = new User32.RECT();
            User32.GetWindowRect(_mainWindowHandle, ref rct);

            IntPtr dclWndDc = User32.GetWindowDC(_mainWindowHandle);
            IntPtr myDC = GDI32.CreateCompatibleDC(dclWndDc);
            IntPtr myBitmap = GDI32.CreateCompatibleBitmap(dclWndDc, iWidth, iHeight);
            IntPtr oldObject = GDI32.SelectObject(myDC, myBitmap);
            GDI32.BitBlt(myDC, 0, 0, iWidth, iHeight, dclWndDc, sLocation.X - rct.left, sLocation.Y - rct.top, 0x40CC0020 /*SRCCOPY | CAPTUREBLT*/);
            // FromHbitmap makes a managed copy, so the GDI bitmap can be deleted right after.
            Bitmap bitmap = System.Drawing.Image.FromHbitmap(myBitmap);
            // The previous bitmap is selected back before the DC is deleted.
            GDI32.SelectObject(myDC, oldObject);
            GDI32.DeleteDC(myDC);
            GDI32.DeleteObject(myBitmap);
            User32.ReleaseDC(_mainWindowHandle, dclWndDc);

            bitmap.Save(Path.Combine(dirPath, fileName), Common.GuessImageFormat(fileName));
            bitmap.Dispose();
        }

        public object GetProperty(AutomationProperty property)
        {
            return _uiaElement.GetCurrentPropertyValue(property);
        }
    }
}
