/*
 * Drives a separately running browser process through one shared message client. Each public
 * static method checks that the process is running and connects. It then picks the active tab, or
 * a tab found by URL or title, and sends one command: navigate, focus, resize, read or write page
 * values, run a script or capture the screen. Create launches the browser executable; the other
 * browser methods need it already running, and every failure is thrown as an Exception with a
 * short reason. Bind, Create, GoURL and WaitPage poll against a deadline taken at their own start
 * and end early once NativeMethods.IsStop reports true, while Download runs an HTTP download on a
 * task without using the browser.
 */
using System;
using Newtonsoft.Json;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Automation;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace WebBrowserPlugin
{
    /// <summary>
    /// Stateless apart from the shared client, so any method can be called on its own; most follow
    /// one shape: check the process, connect with a fixed 120000 ms budget, get the active tab,
    /// act, and otherwise throw the last recorded reason.
    /// </summary>
    class InternalBrowserControl
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Created once when the type is first used and shared by every method, so all calls talk
        /// through the same connection; nothing here resets or replaces it.
        /// </summary>
        static InternalBrowserMessageClient mainClient = new InternalBrowserMessageClient();

        /// <summary>
        /// Retries Connect until it succeeds or iTimeout milliseconds have passed since entry. Each
        /// attempt is handed the whole iTimeout rather than the time left, so the total wait can
        /// run past iTimeout, and attempts follow each other without a pause.
        /// </summary>
        public static bool Bind(int iTimeout,string option)
        {
            String exp = null;
            DateTime t0 = DateTime.Now;
            // Checked once before the loop; if the process stops while retrying, only the Connect
            // failures show it.
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception("InternalBrowser is not active");
            }
            while (DateTime.Now.Subtract(t0).TotalMilliseconds < iTimeout)
            {
                // Cleared on every pass so that a stop request, which breaks before exp is set
                // again, ends in the timeout message rather than a stale connect error.
                exp = null;

                if (NativeMethods.IsStop())
                    break;

                if (mainClient.Connect(iTimeout))
                {
                    return true;
                }

                exp = "Can not connect to InternalBrowser";
            }
            // exp is null when the loop never ran (iTimeout of zero or less) or a stop request
            // broke it; otherwise the last Connect failure is reported.
            if (exp == null) { throw new Exception("bind operation timeout"); }
            throw new Exception(exp);
        }

        /// <summary>
        /// Brings a tab to the front by matching its URL or title with QueryTab. Only the first id
        /// in the returned array is used, so with several matches the one QueryTab lists first
        /// wins.
        /// </summary>
        public static bool SwitchTab(string type, string content, String option)
        {
            // Fixed connect budget for this method only; it does not poll, so a tab that appears
            // later is not found.
            int iTimeout = 12000;
            if (type != "url" && type != "title")
            {
                throw new Exception("Not supported type");
            }

            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }

            string exp = null;
            if (mainClient.Connect(iTimeout))
            {
                JArray arr = null;
                if (type == "url")
                {
                    arr = mainClient.QueryTab(content, null);
                }
                if (type == "title")
                {
                    arr = mainClient.QueryTab(null, content);
                }

                if (arr != null && arr.Count > 0)
                {
                    // The JArray entry is converted to int by JToken's explicit cast, so a
                    // non-numeric entry throws here instead of reaching the not-found message.
                    int tabId = (int)arr[0];
                    int winId = mainClient.GetWindowId(tabId);

                    // The window is focused before the tab is activated, so the selected tab ends
                    // up visible in a window that is already in front.
                    mainClient.SetWindowFocused(winId);
                    mainClient.ActivateTab(tabId);

                    return true;
                }
                else
                {
                    exp = "can not query tab by " + type;
                }

            }
            else
            {
                exp = "Can not connect to InternalBrowser";
            }

            throw new Exception(exp);
        }

        /// <summary>
        /// Starts the browser executable found under the browser folder of the current working
        /// directory with about:blank, then polls every 250 ms until the process is running, a
        /// connection works and an active tab exists. If url is non-empty that tab is navigated to
        /// it without waiting for the page to load.
        /// </summary>
        public static bool Create(int iTimeOut, string url, String option)
        {
            // Taken before launch, so the 600 ms and 1000 ms pauses below count against iTimeOut;
            // with iTimeOut of 1000 the polling loop may not run at all and the method ends in the
            // timeout message.
            DateTime t0 = DateTime.Now;
            bool bStart = false;
            try
            {
                // Built from the working directory rather than the program's own location, so the
                // launch depends on where the host process was started from.
                string dir = Directory.GetCurrentDirectory() + "/browser/eltarenBrowser.exe";
                Process p = new Process();
                p.StartInfo.Arguments = "about:blank";
                if (File.Exists(dir))
                {
                    p.StartInfo.FileName = dir;
                    p.Start();
                    // Disposing the Process object only releases the local handle; the started
                    // browser keeps running.
                    p.Dispose();
                    System.Threading.Thread.Sleep(600);
                    bStart = true;
                }
            }
            catch (Exception ex)
            {
                UdpLog.log(ex.ToString());
            }

            if (!bStart)
            {
                throw new Exception("can not start InternalBrowser");
            }
            // Extra settling time after launch before the first check of IsBrowserRunning.
            Thread.Sleep(1000);

            string exp = null;
            while (DateTime.Now.Subtract(t0).TotalMilliseconds < iTimeOut)
            {
                // Reset each pass so a stop request that breaks the loop yields the timeout
                // message, while an expired deadline reports the last failure seen.
                exp = null;

                if (NativeMethods.IsStop())
                    break;

                if (mainClient.IsBrowserRunning())
                {
                    // Connect gets the full iTimeOut each time, so one slow attempt can overrun
                    // the overall deadline before the loop condition is checked again.
                    if (mainClient.Connect(iTimeOut))
                    {
                        int tabId = mainClient.GetActiveTab();
                        if (tabId >= 0)
                        {
                            // A null or empty url leaves the tab on about:blank and still counts
                            // as success.
                            if (url != null && url.Length > 0)
                            {
                                mainClient.Navigation(tabId, url);
                            }
                            return true;
                        }
                        else
                        {
                            exp = "can not get InternalBrowser active tabid";
                        }
                    }
                    else
                    {
                        exp = "can not connect to InternalBrowser";
                    }
                }
                else
                {
                    exp = "InternalBrowser is not active";
                }

                Thread.Sleep(250);
            }

            if (exp == null) { throw new Exception("create operation timeout"); }
            throw new Exception(exp);
        }



        /// <summary>
        /// Closes only the active tab; the browser process is left running. The do/while(false)
        /// block runs once and exists so every failure branch can fall through to the single throw.
        /// </summary>
        public static void Close(String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        mainClient.CloseTab(tabId);
                        return;
                    }
                    else
                    {
                        exp = "can not get InternalBrowser active tabid";
                    }
                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }

            } while (false);
            throw new Exception(exp);
        }

        /// <summary>
        /// Restores the window that holds the active tab to the normal state and then focuses it;
        /// restoring first matters when the window was minimized, for example by Hide.
        /// </summary>
        public static void Show(String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        int winId = mainClient.GetWindowId(tabId);
                        mainClient.SetWindowState(winId, "normal");
                        mainClient.SetWindowFocused(winId);

                        return;
                    }
                    else
                    {
                        exp = "can not get InternalBrowser active tabid";
                    }
                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }

            } while (false);
            throw new Exception(exp);
        }

        /// <summary>
        /// Minimizes the window holding the active tab without closing anything; Show undoes this.
        /// </summary>
        public static void Hide(String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        int winId = mainClient.GetWindowId(tabId);
                        mainClient.SetWindowState(winId, "minimized");

                        return;
                    }
                    else
                    {
                        exp = "can not get InternalBrowser active tabid";
                    }
                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }

            } while (false);
            throw new Exception(exp);
        }

        /// <summary>
        /// Returns true or throws: a stopped process or a failed connect comes back as an
        /// exception, never as false, so callers must catch to test for a missing browser.
        /// </summary>
        public static bool IsRunning(String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    return true;
                }

                exp = "can not connect to InternalBrowser";

            } while (false);
            throw new Exception(exp);
        }

        /// <summary>
        /// Resizes the whole window holding the active tab to width by height, in whatever units
        /// SetWindowSize uses.
        /// </summary>
        public static void SetSize(int width, int height, bool bweb, String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        int winId = mainClient.GetWindowId(tabId);
                        mainClient.SetWindowSize(winId, width, height);
                        return;
                    }
                    else
                    {
                        exp = "can not get InternalBrowser active tabid";
                    }
                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }

            } while (false);
            throw new Exception(exp);
        }

        /// <summary>
        /// Uses the Navigation overload that takes a command word and a tab id; "forward", "back",
        /// "reload", "stop" and "isready" are the words this class sends.
        /// </summary>
        public static void GoForward(String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        mainClient.Navigation("forward", tabId);
                        return;
                    }
                    else
                    {
                        exp = "can not get InternalBrowser active tabid";
                    }
                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }

            } while (false);
            throw new Exception(exp);
        }

        /// <summary>
        /// Same flow as GoForward with the "back" command on the active tab.
        /// </summary>
        public static void GoBack(String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        mainClient.Navigation("back", tabId);
                        return;
                    }
                    else
                    {
                        exp = "can not get InternalBrowser active tabid";
                    }
                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }

            } while (false);
            throw new Exception(exp);
        }

        /// <summary>
        /// Same flow as GoForward with the "reload" command on the active tab.
        /// </summary>
        public static void Refresh(String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        mainClient.Navigation("reload", tabId);
                        return;
                    }
                    else
                    {
                        exp = "can not get InternalBrowser active tabid";
                    }
                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }

            } while (false);
            throw new Exception(exp);
        }

        /// <summary>
        /// Same flow as GoForward with the "stop" command, which stops the active tab's loading.
        /// </summary>
        public static void Stop(String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        mainClient.Navigation("stop", tabId);
                        return;
                    }
                    else
                    {
                        exp = "can not get InternalBrowser active tabid";
                    }
                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }

            } while (false);
            throw new Exception(exp);
        }

        /// <summary>
        /// Navigates the active tab to sURL. With bWait it polls "isready" every 250 ms, then
        /// optionally waits for the elements described in sElement. Returns 0 when not waiting,
        /// when stopped, when the ready wait times out or when no elements are given. Otherwise it
        /// returns the index of the first element still not found at the deadline, or the element
        /// count when all were found. Example: three elements where the third never appears returns
        /// 2.
        /// </summary>
        public static int GoURL(string sURL, bool bWait, string sElement, int iTimeOut, String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            if (sURL == null) { throw new Exception("Invalid url"); }
            if (sURL.Length == 0) { throw new Exception("Invalid url"); }
            // One deadline covers connecting, page loading and element searching; iTimeOut is also
            // passed to Connect, which can use all of it by itself.
            DateTime t0 = DateTime.Now;
            string exp = null;

            do
            {
                if (mainClient.Connect(iTimeOut))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        if (bWait)
                        {
                            // Sent synchronously on this thread before polling starts, so the wait
                            // covers the load that this call begins.
                            mainClient.Navigation(tabId, sURL);
                            while (DateTime.Now.Subtract(t0).TotalMilliseconds < iTimeOut)
                            {
                                if (NativeMethods.IsStop())
                                    break;
                                if (mainClient.Navigation("isready", tabId) == 1)
                                {
                                    break;
                                }
                                Thread.Sleep(250);
                            }


                            if (NativeMethods.IsStop())
                            {
                                return 0;
                            }

                            // Reached with time left only when "isready" returned 1; when the load
                            // wait expired this is skipped and the method returns 0 below, the
                            // same value as a load with no elements.
                            if (DateTime.Now.Subtract(t0).TotalMilliseconds < iTimeOut)
                            {
                                if (sElement == null)
                                {
                                    return 0;
                                }
                                if (sElement.Length == 0)
                                {
                                    return 0;
                                }
                                // sElement must be a JSON array with one element description per
                                // entry; text that is not a JSON array makes JArray.Parse throw,
                                // and that exception leaves the method unchanged.
                                JArray arr = JArray.Parse(sElement);
                                if (arr != null && arr.Count > 0)
                                {
                                    // An entry whose parser yields no HTML token is kept as a null
                                    // slot. It is never searched for, so it stays unfound, the
                                    // search keeps going to the deadline, and the result is at
                                    // most its index.
                                    UiElementParser[] eleArray = new UiElementParser[arr.Count];
                                    for (int i = 0; i < arr.Count; i++)
                                    {
                                        UiElementParser ele = new UiElementParser(arr[i].ToString());
                                        if (ele.GetHtmlToken() == null)
                                        {
                                            eleArray[i] = null;
                                        }
                                        else
                                        {
                                            eleArray[i] = ele;
                                        }
                                    }


                                    // Holds the element id found for each entry; a slot filled
                                    // once is not looked up again, so later passes only retry the
                                    // missing ones.
                                    string[] eleIdArray = new string[arr.Count];
                                    do
                                    {
                                        if (NativeMethods.IsStop())
                                            break;


                                        if (DateTime.Now.Subtract(t0).TotalMilliseconds > iTimeOut)
                                        {
                                            break;
                                        }

                                        for (int i = 0; i < arr.Count; i++)
                                        {
                                            if (eleArray[i] != null && eleIdArray[i] == null)
                                            {
                                                JToken htmlToken = eleArray[i].GetHtmlToken();
                                                // Each lookup takes the tag name, the attribute map
                                                // and the occurrence index from the parsed token; a
                                                // token without these keys throws here.
                                                eleIdArray[i] = mainClient.GetElementId(tabId, htmlToken["tagName"].ToString(), htmlToken["attrMap"], htmlToken.Value<int>("index"));

                                                if (DateTime.Now.Subtract(t0).TotalMilliseconds > iTimeOut)
                                                {
                                                    // Only leaves the for loop; the deadline check at
                                                    // the top of the outer loop then ends the search.
                                                    break;
                                                }
                                            }
                                        }

                                        bool bAllFound = true;
                                        for (int i = 0; i < arr.Count; i++)
                                        {
                                            if (eleIdArray[i] == null)
                                            {
                                                bAllFound = false;
                                                break;
                                            }
                                        }
                                        // The 250 ms pause also runs after the pass that finds the
                                        // last element, so even a full match costs at least that
                                        // long.
                                        Thread.Sleep(250);
                                        if (bAllFound)
                                            break;

                                    } while (true);

                                    // Reports the first unfound position; entries after it are not
                                    // checked, so [found, missing, found] gives 1.
                                    for (int i = 0; i < arr.Count; i++)
                                    {
                                        if (eleIdArray[i] == null)
                                        {
                                            return i;
                                        }
                                    }

                                    return arr.Count;
                                }

                            }
                        }
                        else
                        {
                            // Without bWait the navigation is sent on a separate task and 0 is
                            // returned at once; the caller neither waits for it nor sees its
                            // errors.
                            Task t = new Task(() =>
                            {
                                mainClient.Navigation(tabId, sURL);
                            });
                            t.Start();
                        }
                        return 0;
                    }
                    exp = "can not get InternalBrowser active tabid";

                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }
            } while (false);

            throw new Exception(exp);
        }

        /// <summary>
        /// Same page-ready and element wait as GoURL with bWait set, but on whatever the active tab
        /// is already loading, with the same return values: 0, the index of the first unfound
        /// element, or the element count.
        /// </summary>
        public static int WaitPage(string sElement, int iTimeOut, String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            DateTime t0 = DateTime.Now;
            string exp = null;
            do
            {
                if (mainClient.Connect(iTimeOut))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        while (DateTime.Now.Subtract(t0).TotalMilliseconds < iTimeOut)
                        {
                            if (NativeMethods.IsStop())
                                break;
                            if (mainClient.Navigation("isready", tabId) == 1)
                            {
                                break;
                            }
                            Thread.Sleep(250);
                        }

                        if (NativeMethods.IsStop())
                        {
                            return 0;
                        }

                        // Time left here means "isready" returned 1; if the deadline passed while
                        // loading, 0 is returned below and the element search is skipped.
                        if (DateTime.Now.Subtract(t0).TotalMilliseconds < iTimeOut)
                        {
                            if (sElement == null)
                            {
                                return 0;
                            }
                            if (sElement.Length == 0)
                            {
                                return 0;
                            }
                            // Expects a JSON array of element descriptions; an empty array falls
                            // through to return 0.
                            JArray arr = JArray.Parse(sElement);
                            if (arr != null && arr.Count > 0)
                            {
                                // Entries without an HTML token stay null and are never matched,
                                // so such an entry makes the search run to the deadline.
                                UiElementParser[] eleArray = new UiElementParser[arr.Count];
                                for (int i = 0; i < arr.Count; i++)
                                {
                                    UiElementParser ele = new UiElementParser(arr[i].ToString());
                                    if (ele.GetHtmlToken() == null)
                                    {
                                        eleArray[i] = null;
                                    }
                                    else
                                    {
                                        eleArray[i] = ele;
                                    }
                                }


                                // Found ids are kept between passes so only missing entries are
                                // queried again.
                                string[] eleIdArray = new string[arr.Count];
                                do
                                {
                                    if (NativeMethods.IsStop())
                                        break;


                                    if (DateTime.Now.Subtract(t0).TotalMilliseconds > iTimeOut)
                                    {
                                        break;
                                    }

                                    for (int i = 0; i < arr.Count; i++)
                                    {
                                        if (eleArray[i] != null && eleIdArray[i] == null)
                                        {
                                            JToken htmlToken = eleArray[i].GetHtmlToken();
                                            eleIdArray[i] = mainClient.GetElementId(tabId, htmlToken["tagName"].ToString(), htmlToken["attrMap"], htmlToken.Value<int>("index"));

                                            if (DateTime.Now.Subtract(t0).TotalMilliseconds > iTimeOut)
                                            {
                                                break;
                                            }
                                        }
                                    }

                                    bool bAllFound = true;
                                    for (int i = 0; i < arr.Count; i++)
                                    {
                                        if (eleIdArray[i] == null)
                                        {
                                            bAllFound = false;
                                            break;
                                        }
                                    }
                                    // Applied after every pass, including the one that completes
                                    // the match.
                                    Thread.Sleep(250);
                                    if (bAllFound)
                                        break;

                                } while (true);

                                // Example: with four entries and only the first two found by the
                                // deadline, the result is 2.
                                for (int i = 0; i < arr.Count; i++)
                                {
                                    if (eleIdArray[i] == null)
                                    {
                                        return i;
                                    }
                                }

                                return arr.Count;
                            }

                        }
                        return 0;

                    }
                    exp = "can not get InternalBrowser active tabid";

                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }
            } while (false);

            throw new Exception(exp);
        }

        /// <summary>
        /// Downloads sURL to sFile on a task through HttpFileDownload and does not use the browser.
        /// Without bSync it returns at once and the outcome is not reported. With bSync it waits up
        /// to iTimeOut ms and throws unless the callback has reported a state other than ERROR or
        /// DOWNLOADING.
        /// </summary>
        public static void Download(string sURL, string sFile, bool bSync, int iTimeOut, String option)
        {
            // Starts as ERROR so that, with no callback by the end of the wait, the check below
            // treats the result as a failure.
            int code = HttpFileDownload.ERROR;
            string res = null;
            // Called from the download task; it records the latest message and state, which the
            // checks below read once the wait ends.
            HttpFileDownload.notify nt = (string msg, int state) =>
            {
                res = msg;
                code = state;
            };
            Task t = new Task(() => 
            {
                HttpFileDownload.DownloadFile(sFile, sURL, nt);          
            });
            t.Start();
            if (bSync)
            {
                // Task.Wait(int) returns false on timeout instead of throwing, so the outcome is
                // judged only from code and res.
                t.Wait(iTimeOut);
                if (code == HttpFileDownload.ERROR)
                {
                    // ERROR with no message means the callback never reported an error, which is
                    // reported as a timeout.
                    if (res == null)
                    {
                        throw new Exception("download file timeout");
                    }
                    else
                    {
                        throw new Exception("download file error: "+res);
                    }
                }
                // A DOWNLOADING state when the wait ends means the transfer was still running; the
                // task is not cancelled and may finish later.
                if (code == HttpFileDownload.DOWNLOADING)
                {
                    throw new Exception("file is downloading");
                }
            }
        }

        /// <summary>
        /// Returns the outer HTML of the active tab's document by fetching the root document's
        /// element id and reading its "outerhtml" attribute.
        /// </summary>
        public static string GetHTML(String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        string elementId = mainClient.GetRootDocument(tabId);
                        return mainClient.GetElementAttr(tabId, elementId, "outerhtml");
                    }
                    else
                    {
                        exp = "can not get InternalBrowser active tabid";
                    }
                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }

            } while (false);
            throw new Exception(exp);
        }

        /// <summary>
        /// Reads the "url" attribute with an empty element id, so the value is asked of the tab
        /// rather than of a page element.
        /// </summary>
        public static string GetURL(String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        return mainClient.GetElementAttr(tabId, "", "url");
                    }
                    else
                    {
                        exp = "can not get InternalBrowser active tabid";
                    }
                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }

            } while (false);
            throw new Exception(exp);
        }

        /// <summary>
        /// Same request as GetURL with the "title" attribute.
        /// </summary>
        public static string GetTitle(String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        return mainClient.GetElementAttr(tabId, "", "title");
                    }
                    else
                    {
                        exp = "can not get InternalBrowser active tabid";
                    }
                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }

            } while (false);
            throw new Exception(exp);
        }

        /// <summary>
        /// Turns the tab's cookie string into a JSON object text. Pairs are split on ';' and then
        /// on '='; keys are trimmed but values are not, and a pair with more or fewer than one '='
        /// is dropped. Example: "a=1; b=2; c=x=y" gives {"a": "1", "b": "2"}.
        /// </summary>
        public static string GetCookies(String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        string cookies = mainClient.GetElementAttr(tabId, "", "cookie");
                        // A null cookie string is reported as an error, while an empty one gives
                        // an empty JSON object.
                        if (cookies != null)
                        {
                            string[] arr = cookies.Split(';');

                            JObject ret = new JObject();
                            for (int i = 0; i < arr.Length; ++i)
                            {
                                string[] keyValue = arr[i].Split('=');
                                if (keyValue != null && keyValue.Length == 2)
                                {
                                    // Setting through the indexer replaces an earlier entry, so
                                    // with a repeated name the last value wins.
                                    ret[keyValue[0].Trim()] = keyValue[1];
                                }
                            }

                            return ret.ToString();
                        }
                        else
                        {
                            exp = "can not get cookies from tab";
                        }
                        
                    }
                    else
                    {
                        exp = "can not get InternalBrowser active tabid";
                    }
                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }

            } while (false);
            throw new Exception(exp);
        }

        /// <summary>
        /// Writes cookies into the active tab from a JSON object whose properties are names and
        /// values, sending one "name=value" write per property in the object's order. A null or
        /// empty string, or an object with no properties, sends a single empty cookie write
        /// instead.
        /// </summary>
        public static void SetCookies(string cookie,String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        if(string.IsNullOrEmpty(cookie))
                        {
                            mainClient.SetElementAttr(tabId, "", "cookie", "");
                            return;
                        }
                        // Text that is not a JSON object makes JObject.Parse throw, and that
                        // exception leaves the method unchanged.
                        JObject objCookies = JObject.Parse(cookie);
                        if(objCookies != null)
                        {
                            if(!objCookies.HasValues)
                            {
                                mainClient.SetElementAttr(tabId, "", "cookie", "");
                                return;
                            }
                            IEnumerator<KeyValuePair<string, JToken>> iEnumerator =   objCookies.GetEnumerator();
                            while (iEnumerator.MoveNext())
                            {
                                string key = iEnumerator.Current.Key;
                                // JToken.ToString gives a plain string value without quotes, but a
                                // nested object or array is written as formatted JSON text.
                                string val = iEnumerator.Current.Value.ToString();
                                mainClient.SetElementAttr(tabId, "", "cookie", key + "=" + val);
                            }
                            return;
                        }
                        else
                        {
                            throw new Exception("param 'cookie' is invalid");
                        }
                        
                    }
                    else
                    {
                        exp = "can not get InternalBrowser active tabid";
                    }
                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }

            } while (false);
            throw new Exception(exp);
        }

        /// <summary>
        /// Saves a capture of the browser window, or of a part given by rect, to path. It checks
        /// the target, brings the tab's window to the front, reads the window's screen bounds
        /// through UI Automation, lets ImageHelper write a temporary file, then moves it over path.
        /// Checks on the path throw directly; failures after that are rethrown with the full text
        /// of the original exception.
        /// </summary>
        public static void ScreenShot( string path, string rect,String option)
        {
            // bmpRatio below becomes (int)(96 / 96.0 * 100) = 100, so each scaling step (v * 100 /
            // 100.0 + 0.5) returns v unchanged for whole numbers; for example 200 stays 200.
            float DEF_WIN_HDPI = 96.0f;
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        string tmp = "";
                        do
                        {//check path & get temp file
                            // These checks run before the try block, so their exceptions reach the
                            // caller as thrown and are not folded into exp.
                            if (Directory.Exists(path))
                            {
                                throw new Exception("path should not be a directory");
                            }
                            string dir = Path.GetDirectoryName(path);
                            if (string.IsNullOrEmpty(dir))
                            {
                                throw new Exception("can not parse the path to get directory");
                            }
                            if (!Directory.Exists(dir))
                            {
                                throw new Exception("directory not exist");
                            }
                            string ext = Path.GetExtension(path);
                            if (string.IsNullOrEmpty(ext))
                            {
                                throw new Exception("must have a image extention");
                            }
                            //make sure we can create the file
                            string tmpFile = dir + "\\" + Guid.NewGuid().ToString() + ".txt";
                            File.Open(tmpFile, FileMode.CreateNew).Close();
                            File.Delete(tmpFile);
                            // The image is first written to a GUID-named file beside the target,
                            // so a failed capture never overwrites an existing file at path.
                            tmp = dir + "\\" + Guid.NewGuid().ToString() + "." + ext;
                            UdpLog.log("temp path " + tmp);
                        } while (false);

                        try
                        {
                            double bmpRatio = (int)( DEF_WIN_HDPI / 96.0 * 100);

                            int winId = mainClient.GetWindowId(tabId);

                            // Activation and focus are repeated three times with pauses, giving
                            // the window several chances to come to the front before the
                            // foreground check below.
                            for (int i = 0; i < 3; ++i)
                            {
                                mainClient.ActivateTab(tabId);
                                mainClient.SetWindowFocused(winId);
                                Thread.Sleep(250);
                            }


                            List<IntPtr> allWindow = null;

                            // allWindow is filled with the browser process's top-level windows of
                            // the given class; the loop below assumes the list has been set.
                            WindowHelper.FindProcessWindow("eltarenBrowser", "Chrome_WidgetWin_0", ref allWindow);
                            foreach (IntPtr hwnd in allWindow)
                            {
                                int dwStyle = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL.GWL_STYLE);

                                // 0x10000000 is the WS_VISIBLE style bit, so only visible windows
                                // are raised.
                                if ((dwStyle & 0x10000000) == 0x10000000)
                                {
                                    WindowHelper.SetForegroundWindow(hwnd);

                                }
                            }


                            mainClient.ActivateTab(tabId);
                            mainClient.SetWindowFocused(winId);


                            // The capture uses whatever window is in front after the focus steps,
                            // and throws unless it belongs to the browser, so another window is
                            // never captured by mistake.
                            IntPtr hwndActive = NativeMethods.GetForegroundWindow();
                            if (!allWindow.Contains(hwndActive))
                            {
                                System.Text.StringBuilder clsName = new System.Text.StringBuilder(512);
                                NativeMethods.GetClassName(hwndActive, clsName, 512);

                                throw new Exception(string.Format("the front window is not a InternalBrowser window, handle {0:X}, class {1}", hwndActive, clsName));
                            }

                            AutomationElement element = AutomationElement.FromHandle(hwndActive);
                            if (element == null)
                            {
                                throw new Exception("Can not get AutomationElement");
                            }

                            // BoundingRectangleProperty gives the window's rectangle in screen
                            // coordinates, which become the corners of the full capture.
                            object bounds = element.GetCurrentPropertyValue(AutomationElement.BoundingRectangleProperty);
                            if (bounds == AutomationElement.NotSupported)
                            {
                                throw new Exception("Can not get BoundingRectangleProperty");
                            }
                            System.Windows.Rect rc = (System.Windows.Rect)bounds;

                            // Each bound is truncated to int and then scaled by bmpRatio with
                            // rounding.
                            int x1 = (int)rc.Left;
                            x1 = (int)(x1 * bmpRatio / 100.0 + 0.5);
                            int y1 = (int)rc.Top;
                            y1 = (int)(y1 * bmpRatio / 100.0 + 0.5);
                            int x2 = (int)rc.Right;
                            x2 = (int)(x2 * bmpRatio / 100.0 + 0.5);
                            int y2 = (int)rc.Bottom;
                            y2 = (int)(y2 * bmpRatio / 100.0 + 0.5);
                            // Raised once more just before capture, since the automation queries
                            // above took time.
                            WindowHelper.SetForegroundWindow(hwndActive);
                            int ret = -1;
                            // A null or empty rect captures the whole window from (x1, y1) to (x2,
                            // y2).
                            if (rect == null || (rect != null && rect.Length == 0))
                            {
                                ret = ImageHelper.CreateImg(tmp, x1, y1, x2, y2);
                            }
                            else
                            {
                                // rect is a JSON object with x, y, width and height relative to
                                // the window's top-left corner; a negative value throws, and a
                                // zero width or height falls back to the whole window.
                                JObject obj = JObject.Parse(rect);
                                if (obj != null && obj.HasValues)
                                {
                                    int x = obj.Value<int>("x");
                                    int y = obj.Value<int>("y");
                                    int width = obj.Value<int>("width");
                                    int height = obj.Value<int>("height");
                                    if (x < 0 || y < 0 || width < 0 || height < 0)
                                    {
                                        throw new Exception("parameter 'rect' has minus number");
                                    }
                                    if (width == 0 || height == 0)
                                    {
                                        ret = ImageHelper.CreateImg(tmp, x1, y1, x2, y2);
                                    }
                                    else
                                    {
                                        x = (int)(x * bmpRatio / 100.0 + 0.5);
                                        y = (int)(y * bmpRatio / 100.0 + 0.5);
                                        width = (int)(width * bmpRatio / 100.0 + 0.5);
                                        height = (int)(height * bmpRatio / 100.0 + 0.5);
                                        // The end corner is inclusive, hence the minus one.
                                        // Example: window at left 100, top 50 and rect {x: 10, y:
                                        // 20, width: 300, height: 200} gives (110, 70) to (409,
                                        // 269).
                                        ret = ImageHelper.CreateImg(tmp, x1 + x, y1 + y, x1 + x + width - 1, y1 + y + height - 1);
                                    }
                                }
                                else
                                {
                                    throw new Exception("param 'rect' is invalid");
                                }

                            }

                            // A negative result from ImageHelper means failure; the temporary file
                            // is removed and the error names the requested path.
                            if (ret < 0)
                            {
                                try
                                {
                                    File.Delete(tmp);
                                }
                                catch (Exception)
                                {

                                }
                                throw new Exception("can not create screen shot " + path);
                            }
                            try
                            {
                                // The old file is removed first because File.Move does not
                                // overwrite; a failed delete is ignored, so a locked target then
                                // surfaces from the move.
                                File.Delete(path);
                            }
                            catch (Exception)
                            {

                            }
                            File.Move(tmp, path);

                            return;  //success
                        }
                        catch (Exception ex)
                        {
                            // The full exception text, including its stack trace, becomes the
                            // message of the exception thrown at the end.
                            exp = ex.ToString();
                            break;  //failed
                        }
                    }
                    else
                    {
                        exp = "can not get InternalBrowser active tabid";
                    }
                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }


            } while (false);

            throw new Exception(exp);
        }

        /// <summary>
        /// Reads the document's horizontal and vertical scroll positions with two script calls and
        /// returns them as a JSON object with ScrollLeft and ScrollTop, the same shape SetScroll
        /// accepts.
        /// </summary>
        public static String GetScroll(String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        JValue oRes = null;
                        // Scripts are sent as function text taking (ele, input, tabId); here the
                        // element id and input are empty, so only document-level values are used.
                        string script = "function(ele, input, tabId){return document.documentElement.scrollLeft}";
                        oRes = (JValue)mainClient.ExecuteScript(tabId, "", script, "");
                        int left = 0;
                        if (oRes != null)
                        {
                            // A null result leaves the position at 0; a fractional value is
                            // rounded by Convert.ToInt32, so 10.5 becomes 10 and 11.5 becomes 12.
                            left = Convert.ToInt32(oRes.Value);
                        }

                        string script1 = "function(ele, input, tabId){return document.documentElement.scrollTop}";
                        oRes = (JValue)mainClient.ExecuteScript(tabId, "", script1, "");
                        int top = 0;
                        if (oRes != null)
                        {
                            top = Convert.ToInt32(oRes.Value);
                        }
                        return new JObject() { ["ScrollLeft"] = left, ["ScrollTop"] = top }.ToString();
                    }
                    else
                    {
                        exp = "can not get InternalBrowser active tabid";
                    }
                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }

            } while (false);
            throw new Exception(exp);
        }

        /// <summary>
        /// Sets the document's scroll positions from a JSON object with ScrollLeft and ScrollTop,
        /// horizontal first, then vertical. A missing key or a parse failure leaves that position
        /// at 0, so bad input scrolls to the top-left corner rather than throwing.
        /// </summary>
        public static void SetScroll(string scroll,String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        int left = 0;
                        int top = 0;
                        try
                        {
                            JObject obj = JObject.Parse(scroll);
                            if (obj != null && obj.HasValues)
                            {
                                if (obj.ContainsKey("ScrollLeft"))
                                {
                                    left = obj.Value<int>("ScrollLeft");
                                }
                                if (obj.ContainsKey("ScrollTop"))
                                {
                                    top = obj.Value<int>("ScrollTop");
                                }
                            }
                        }
                        catch (Exception)
                        {

                        }

                        string script = "function(ele, input, tabId){document.documentElement.scrollLeft = input}";
                        // The number is passed as text in the input argument, and the assignment
                        // inside the script turns it back into a number.
                        mainClient.ExecuteScript(tabId, "", script, left.ToString());

                        string script1 = "function(ele, input, tabId){document.documentElement.scrollTop = input}";
                        mainClient.ExecuteScript(tabId, "", script1, top.ToString());
                        return;
                    }
                    else
                    {
                        exp = "can not get InternalBrowser active tabid";
                    }
                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }

            } while (false);
            throw new Exception(exp);
        }

        /// <summary>
        /// Runs sScript in the active tab through ExecuteScript with an empty element id and input,
        /// and returns the result as text. The script is expected in the same function(ele, input,
        /// tabId) form that GetScroll uses.
        /// </summary>
        public static string RunJS(string sScript, bool bSync, String option)
        {
            if (!mainClient.IsBrowserRunning()) { throw new Exception("InternalBrowser is not active"); }
            string exp = null;
            int TIMEOUT = 120000;
            do
            {
                if (mainClient.Connect(TIMEOUT))
                {
                    int tabId = mainClient.GetActiveTab();
                    if (tabId >= 0)
                    {
                        Object obj = mainClient.ExecuteScript(tabId, "", sScript, "");
                        // A null result is taken as a script failure and thrown at once, so a
                        // script that legitimately returns nothing is also reported as an error.
                        if (obj != null)
                        {
                            return obj.ToString();
                        }
                        else
                        {
                            throw new Exception("Script Exception");
                        }
                    }
                    else
                    {
                        exp = "can not get InternalBrowser active tabid";
                    }
                }
                else
                {
                    exp = "can not connect to InternalBrowser";
                }

            } while (false);
            throw new Exception(exp);
        }
    }
    
}
