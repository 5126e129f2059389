/*
 * Wraps one UI element, found through a PluginModule, as a RecordObject for the recorder. Each
 * constructor fixes three things: the window handle, its ancestor window (taken by GetAncestor)
 * and an element id string. It gets them from a screen point with an optional drag start, from a
 * handle plus an explicit or root id, or from a selector the module resolves. The properties pass
 * the handle and id back to the module, which answers in JSON strings parsed here, and many of
 * them fall back to User32 window data or empty values when that JSON is missing or invalid.
 * Children and Ancestors build new instances over the same handle.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;

using com.talvenor.recorder.core;
using Newtonsoft.Json;

namespace ServerPlugins
{
	/// <summary>
	/// Every module call takes the pair (_currentHandle, _elementIdInfo), so both must be set
	/// before any property is read.
	/// </summary>
	class PluginTemplateObject:RecordObject
	{
		public static int _hBrowserHandle=0;
		IntPtr _currentHandle;
		IntPtr _mainWindowHandle;
		User32.RECT _topRect;
		string _elementIdInfo;
		PluginModule _module;
		string _nodeName;

        int _X;
        int _Y;
        int _iStartX;
        int _iStartY;
        Rect _regionRect;


		/// <summary>
		/// Builds the element under the physical screen point (x, y); iStartX and iStartY give the
		/// point where a drag began.
		/// </summary>
		public PluginTemplateObject(PluginModule mod,int x,int y,int iStartX=0,int iStartY=0)
		{
            _module = mod;
            _X = x;
            _Y = y;
            _iStartX = iStartX;
            _iStartY = iStartY;

            // The window under the point is resolved first, because the module looks up the
            // element inside that window.
            _currentHandle = User32.WindowFromPhysicalPoint(x, y);
            _mainWindowHandle = User32.GetAncestor(_currentHandle, 3);
			_elementIdInfo = _module.ElementCacheIdFromPoint(_currentHandle, _X, _Y, iStartX, iStartY);

			_topRect = new User32.RECT();
			User32.GetWindowRect ( _mainWindowHandle , ref _topRect );

			_regionRect = System.Windows.Rect.Empty;
            // A start of (0, 0) counts as no drag at all. Otherwise a region exists only if the
            // pointer moved more than 3 pixels on either axis. For example, a start of (100,100)
            // and an end of (102,150) differ by 50 in Y, giving the region from (100,100) to
            // (102,150); an end of (102,102) gives no region.
            if (_iStartX != 0 || _iStartY != 0)
            {
                if (Math.Abs(_X - _iStartX) > 3 || Math.Abs(_Y - _iStartY) > 3)
                {
                    _regionRect = new Rect(new Point(Math.Min(_X, _iStartX), Math.Min(_Y, _iStartY)), new Point(Math.Max(_X, _iStartX), Math.Max(_Y, _iStartY)));
                }
            }

			// Default name, replaced only when the module returns JSON that parses; a parsed
			// object without "name" leaves _nodeName null.
			_nodeName=_module.SelectorField + " node";

			string sNodeName=_module.GetElementNodeName(_currentHandle,_elementIdInfo);
			if(!string.IsNullOrEmpty(sNodeName))
			{
				try
				{
					JObject jNN=JObject.Parse(sNodeName);
					_nodeName=(string)jNN["name"];
				}
				catch(System.Exception )
				{
				}
			}
		}


		public override bool BuildRightClickRecord (int command, ref JObject result)
		{
			return false;
		}

		public override JObject Selector
		{
			get
			{
				// The module's own selector is preferred; the window-based selector below is used
				// only if there is no id, the module returns nothing, or its JSON does not parse.
				string jsonSelector="";
				if (!string.IsNullOrEmpty(_elementIdInfo)) 
				{
					jsonSelector = _module.GetElementSelector (_currentHandle, _elementIdInfo);
				}
					
				if(!string.IsNullOrEmpty(jsonSelector))
				{
					try
					{
						return JObject.Parse(jsonSelector);
					}
					catch(System.Exception )
					{
					}
				}
					
				JObject jSelector=WindowSelector;
				// For a child window, one entry holding only its class name (up to 256 characters)
				// is added after the top-level window entry in the "wnd" array.
				if(_currentHandle!=_mainWindowHandle)
				{
					StringBuilder sbClass=new StringBuilder(256);
					User32.GetClassName ( _currentHandle , sbClass , 256 );

					JObject jElement=new JObject();
					jElement["cls"]=sbClass.ToString();
					((JArray)jSelector["wnd"]).Add(jElement);
				}
				return jSelector;
			}
		}

		/// <summary>
		/// Returns {"wnd":[{cls,title,app}]} for the ancestor window, reading the class and title
		/// through UI Automation and the process name through the window's process id.
		/// </summary>
		protected override JObject WindowSelector
		{
			get
			{
				JArray jTagObject=new JArray();
				JObject jwindow=new JObject();
				AutomationElement rootWindow=AutomationElement.FromHandle(_mainWindowHandle);
				int iPID=0;
				User32.GetWindowThreadProcessId(_mainWindowHandle,out iPID);
				jwindow["cls"]=rootWindow.Current.ClassName;
				jwindow["title"]=rootWindow.Current.Name;
				using (System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(iPID))
					jwindow["app"]=process.ProcessName;
				jTagObject.Add(jwindow);
				JObject jSelector=new JObject();
				jSelector["wnd"]=jTagObject;

				return jSelector;
			}
		}
        protected override JArray Items
        {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(_elementIdInfo))
                    {
                        string jsonItems = _module.GetElementItems(_currentHandle, _elementIdInfo);
                        if (jsonItems != null && jsonItems.Length > 0)
                        {
                            // The module's JSON is expected to hold the list under "items". A
                            // missing list, or any parse or cast failure, gives an empty array.
                            return (JArray)JObject.Parse(jsonItems)["items"] ?? new JArray();
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
                return new JArray();
            }
        }

		/// <summary>
		/// Gives the recorded point relative to the element's bounding rectangle. For example, _X =
		/// 500 with a rectangle left of 420 gives x = 80.
		/// </summary>
		protected override JObject Point
		{
			get
			{
                JObject point = new JObject();
                Rect rc = BoundingRectangleOfScreen;
                point["x"] = _X - (int)rc.Left;
                point["y"] = _Y - (int)rc.Top;
				return point;
			}
		}

		/// <summary>
		/// Without a drag region this is the whole element at offset (0, 0). With one, it is the
		/// region's offset from the element's top-left and the region's own size. For example, a
		/// region at (450, 300) inside an element at (420, 280) gives x = 30, y = 20.
		/// </summary>
		protected override JObject Rect
		{
			get
			{
				Rect rc = BoundingRectangleOfScreen;
                int x = 0;
                int y = 0;
                int w = (int)rc.Width;
                int h = (int)rc.Height;
				if (_regionRect != System.Windows.Rect.Empty)
				{
                    x = (int)_regionRect.Left - (int)rc.Left;
                    y = (int)_regionRect.Top - (int)rc.Top;
					w = (int)_regionRect.Width;
					h = (int)_regionRect.Height;
				}

				JObject region=new JObject();
                region["x"] = x;
                region["y"] = y;
                region["width"] = w;
                region["height"] = h;
				return region;
			}
		}

		protected override string Content
		{
			get
			{
				// The module's JSON is read under "value". If there is no such key the cast gives
				// null rather than "", and "" is returned only when nothing comes back or parsing
				// fails.
				string jvalue = _module.GetElementValue(_currentHandle,_elementIdInfo);
				if(jvalue!=null && jvalue.Length>0)
				{
					try
					{
						return (string)JObject.Parse(jvalue)["value"];
					}
					catch(Exception e)
					{
						Console.WriteLine (e.Message);
					}
				}
				return "";
			}
		}

		public override Rect BoundingRectangleOfScreen
		{
			get
			{
                
				try
				{
					// The module's JSON must hold integer "x", "y", "width" and "height". If any
					// is missing, the cast throws, and the window rectangle below is used instead.
					if (!string.IsNullOrEmpty(_elementIdInfo))
					{
						string szRect=_module.GetRectangleFromElem(_currentHandle, _elementIdInfo);
						if (!string.IsNullOrEmpty(szRect))
						{
							JObject jRect = JObject.Parse(szRect);
                            return new Rect((int)jRect["x"], (int)jRect["y"], (int)jRect["width"], (int)jRect["height"]);
						}
					}
				}
				catch(Exception exp)
				{
					Console.WriteLine (exp.Message);
				}
				User32.RECT rc=new User32.RECT();
				User32.GetWindowRect (_currentHandle, ref rc);
				return new Rect(rc.left,rc.top,rc.Width,rc.Height);
			}
		}

		public override int X
		{
			get { return _X; }
		}

		public override int Y
		{
			get { return _Y; }
		}

		public override Rect SelectedRegion
		{
			get
			{
				return _regionRect;
			}
		}

		/// <summary>
		/// Resolves the process owning the ancestor window and writes its executable path through
		/// GetProcessFilePath into the builder.
		/// </summary>
		public override string ApplicationPath
		{ get
			{
				int iPID=0;
				User32.GetWindowThreadProcessId(_mainWindowHandle,out iPID);

				System.Text.StringBuilder path = new System.Text.StringBuilder();
				using (System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(iPID))
					GetProcessFilePath(process.Handle, path);

				return path.ToString();
			}
		}
		public override Rect WindowRegion
		{ get 
			{ 
				// This uses the top-level window's rectangle captured at construction.
				return new Rect(_topRect.left,_topRect.top,_topRect.right-_topRect.left,_topRect.bottom-_topRect.top); 
			} 
		}

		public override IntPtr WindowHandle
		{
			get
			{
				return _mainWindowHandle;
			}
		}

		/// <summary>
		/// Builds an element from a window handle. It uses the id given in custId, or asks the
		/// module for the window's root element when custId is empty. Children and Ancestors create
		/// their entries through this constructor, passing ids as custId.
		/// </summary>
		public PluginTemplateObject(PluginModule mod,IntPtr hWnd,string custId="")
		{
            _module = mod;
			_regionRect= System.Windows.Rect.Empty;			
			_currentHandle=hWnd;
			_mainWindowHandle=User32.GetAncestor(_currentHandle,3);
			User32.GetWindowRect(_mainWindowHandle, ref _topRect);
            if (string.IsNullOrEmpty(custId))
            {
                _elementIdInfo = _module.GetRootElementId(hWnd);
            }
            else
            {
                _elementIdInfo = custId;
            }

            _nodeName = _module.SelectorField + " node";

			string sNodeName=_module.GetElementNodeName(_currentHandle,_elementIdInfo);
			if(!string.IsNullOrEmpty(sNodeName))
			{
				try
				{
					JObject jNN=JObject.Parse(sNodeName);
					_nodeName=(string)jNN["name"];
				}
				catch(System.Exception )
				{
				}
			}
            Console.WriteLine("#####" + _elementIdInfo);
		}

		/// <summary>
		/// Resolves a stored selector to an element id in the given window, throwing when the
		/// module finds no match, so callers can treat the exception as "element not present".
		/// </summary>
		public PluginTemplateObject(PluginModule mod, IntPtr hWnd,JObject jSelector)
		{
            _module = mod;
			_regionRect= System.Windows.Rect.Empty;			
			_currentHandle=hWnd;
			_mainWindowHandle=User32.GetAncestor(_currentHandle,3);
			User32.GetWindowRect(_mainWindowHandle, ref _topRect);
            _elementIdInfo = _module.ElementCacheIdFromSelector(hWnd, JsonConvert.SerializeObject(jSelector));
           
			if (string.IsNullOrEmpty(_elementIdInfo))
			{
				throw new System.Exception("Nopt found");
			}
			
			_nodeName=_module.SelectorField + " node";
			string sNodeName=_module.GetElementNodeName(_currentHandle,_elementIdInfo);
			if(!string.IsNullOrEmpty(sNodeName))
			{
				try
				{
					JObject jNN=JObject.Parse(sNodeName);
					_nodeName=(string)jNN["name"];
				}
				catch(System.Exception )
				{
				}
			}
            Console.WriteLine("#####" + _elementIdInfo);
		}


		/// <summary>
		/// Two objects are equal only if they share a window handle and the module reports their
		/// ids as the same element, so two different id strings can still compare equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			
			PluginTemplateObject other = obj as PluginTemplateObject;      
			if (other == null)
				return false;
			
			if(other._currentHandle!=_currentHandle)
				return false;


            return _module.IsSameElement(_currentHandle, _elementIdInfo, other._elementIdInfo);
		}

		public override int GetHashCode() 
		{ 
			// The hash is the handle alone: two ids that IsSameElement treats as equal can differ
			// as text.
			return _currentHandle.ToInt32(); 
		}

		public override string NodeName
		{ 
			get
			{
				return _nodeName;
			}				
		}
		public override string NodeType { get { return _module.SelectorField; } }
		public override IntPtr NodeHandle { get { return _currentHandle; } }

		public override List<RecordObject> Children
		{
			get
			{
				List<RecordObject> children=new List<RecordObject>();

				// Each entry of the module's "children" array becomes a child id: strings are used
				// as they are, and other tokens are serialized back to JSON text. If any step
				// fails, the list built so far is returned.
				string sChildren=_module.GetElementChildren (_currentHandle , _elementIdInfo);
				if(!string.IsNullOrEmpty(sChildren))
				{
					try
					{
						JArray jChildren=(JArray)JObject.Parse(sChildren)["children"];
                     
						foreach(JToken child in jChildren)
						{
							
							string jsonChild;
							if(child.Type == JTokenType.String )
							{
								jsonChild=(string)child;
							}
							else
							{
								jsonChild=JsonConvert.SerializeObject(child);
							}
							children.Add(new PluginTemplateObject(_module,_currentHandle,jsonChild));
						}			
					}
					catch(System.Exception )
					{
					}
				}
				return children;
			}
		}

		public override List<RecordObject> Ancestors
		{
			get 
			{ 
				List<RecordObject> ancestors=new List<RecordObject>();
				// One budget of 50 covers both loops. Element ancestors are added first, starting
				// with this element, up to the module's root. Window ancestors are then added from
				// the current window up to the ancestor window or the desktop. If the element
				// chain uses up the budget, no window entries are added.
				int depth=50;

				string elementId=_elementIdInfo;
				while(depth-->0)
				{
					ancestors.Add(new PluginTemplateObject(_module,_currentHandle,elementId));
					string sParent=_module.GetElementParentId(_currentHandle,elementId);
					if(string.IsNullOrEmpty(sParent) )
						break;
					elementId=sParent;
				}

				try
				{
					IntPtr hWnd=_currentHandle;
	                
					while(depth-->0)
					{
						// The window is added before the stop test, so the ancestor window itself
						// is the last entry.
						ancestors.Add(new DesktopObject(hWnd));

						IntPtr p=User32.GetParent(hWnd);
						if(p==IntPtr.Zero || p==User32.GetDesktopWindow()  || hWnd==_mainWindowHandle)
							break;			

						hWnd=p;
					}
				}
				catch(System.Exception )
				{
				}
	            
				return ancestors; 
			}
		}

		public override JObject GetAttributeMap(bool bGetAll)
		{
			try
			{
				string szAttr=_module.GetElementAttributeMap (_currentHandle , _elementIdInfo , bGetAll);
				if ( !string.IsNullOrEmpty(szAttr))
				{
					// The module's JSON is read under "attrs". A missing key makes this return
					// null, while no reply or a parse failure returns an empty object.
					return (JObject)JObject.Parse(szAttr)["attrs"];
				}
			}
			catch (Exception )
			{
			}
			return new JObject ();
		}
			
		public override JObject RebuildSelector(JObject jSelector)
		{
			// The module rewrites the given selector for this element. Null means it gave nothing
			// back or its reply did not parse.
			string s=_module.RebuildSelector (_currentHandle , _elementIdInfo , JsonConvert.SerializeObject(jSelector));
				
			if (!string.IsNullOrEmpty(s)) 
			{
				try
				{
					return JObject.Parse (s);
				}
				catch(Exception )
				{
				}
			}

            return null;
		}

		/// <summary>
		/// A selector validates only if it matches this very window and the module resolves it to
		/// exactly the same id string held here.
		/// </summary>
		public override bool Validate(JObject jSelector)
		{
			IntPtr hWnd=PluginManager.MatchWindow(jSelector);
			if(hWnd==IntPtr.Zero || hWnd !=_currentHandle )
				return false;

			return _elementIdInfo == _module.ElementCacheIdFromSelector(hWnd,JsonConvert.SerializeObject(jSelector));
		}
	}
}
