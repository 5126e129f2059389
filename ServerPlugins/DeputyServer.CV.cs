using System;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using WpfGui;

namespace ServerPlugins
{
    public partial class DeputyServer
    {
        // The CVTips window, held as object: this class must load where WPF does not (Mono), and only
        // the methods below that name CVTips fail there.
        private object _cvTips;

        /// <summary>Record thread type 2 begins: shows CVGUI over the target window and CVTips.</summary>
        internal void BeginCVMode()
        {
            CVGUI.Changed = () =>
            {
                if (_cvTips != null)
                    WithCVTips(FillCVTips);
            };
            CVGUI.Open(CVPorts.WindowRect, CVPorts.Capture, CVPorts.Elements);
            WithCVTips(ShowCVTips);
        }

        /// <summary>A click in CV mode: selects the detected box under the point.</summary>
        internal void CVSelectAt(int x, int y) => CVGUI.SelectAt(x, y);

        /// <summary>CVTips' OK (OnClick(0, 0, 0, 0)) in CV mode: fills the pending answer with the CV selector.</summary>
        internal void BuildCVRecord(RecordMessage msg)
        {
            JObject cv = CVPart(CVGUI.Selected);
            if (CVGUI.Bound >= 0)
                cv["anchor"] = CVPart(CVGUI.Bound);
            msg.result["Selector"] = new JObject
            {
                ["wnd"] = CVPorts.WindowPath,
                ["cv"] = cv,
                ["cv_engine_version"] = CVPorts.EngineVersion,
            };
        }

        /// <summary>The CV pick ends (answered or quit): hides CVGUI and CVTips.</summary>
        internal void EndCVMode()
        {
            CVGUI.Changed = null;
            CVGUI.Close();
            if (_cvTips != null)
                WithCVTips(CloseCVTips);
            _cvTips = null;
        }

        // The element's type and its place relative to the window.
        private static JObject CVPart(int index) => new JObject
        {
            ["type"] = CVGUI.Boxes[index].Type,
            ["rect"] = CVPorts.ToJson(CVGUI.Boxes[index].Rect),
        };

        // CVTips is WPF, which Mono does not run: its failure is logged and the pick goes on without it.
        private void WithCVTips(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Logger.Instance.E("DeputyServer", "CVTips: " + e.Message);
                _cvTips = null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowCVTips()
        {
            var tips = new CVTips();
            _cvTips = tips;
            FillCVTips();
            tips.Show();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FillCVTips()
        {
            var tips = (CVTips)_cvTips;
            CV_STATUS status = CVPorts.Status;
            tips._textStatus.Text = status.ToString();
            tips._textOperation.Text = status == CV_STATUS.TIPS ? "Click an element to select it."
                : "Click another element to bind it as the anchor, then OK.";
            tips._combType.ItemsSource = CVGUI.Selected < 0 ? null : new[] { CVGUI.Boxes[CVGUI.Selected].Type };
            tips._combType.SelectedIndex = CVGUI.Selected < 0 ? -1 : 0;
            tips._textContent.Text = CVGUI.Selected < 0 ? "" : CVPart(CVGUI.Selected).ToString(Newtonsoft.Json.Formatting.None);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CloseCVTips() => ((CVTips)_cvTips).Close();
    }
}
