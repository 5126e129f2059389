using System;

namespace ServerPlugins
{
    public partial class DeputyServer
    {
        /// <summary>Record thread type 2 begins: shows CVGUI over the target window and CVTips.</summary>
        internal void BeginCVMode() => throw new NotImplementedException();

        /// <summary>A click in CV mode: selects the detected box under the point.</summary>
        internal void CVSelectAt(int x, int y) => throw new NotImplementedException();

        /// <summary>CVTips' OK (OnClick(0, 0, 0, 0)) in CV mode: fills the pending answer with the CV selector.</summary>
        internal void BuildCVRecord(RecordMessage msg) => throw new NotImplementedException();

        /// <summary>The CV pick ends (answered or quit): hides CVGUI and CVTips.</summary>
        internal void EndCVMode() => throw new NotImplementedException();
    }
}
