using System;
using Newtonsoft.Json.Linq;
using ServerPlugins;
using Xunit;
using Xunit.Abstractions;
[Collection("Deputy")]
public class H7DebugTmp
{
    ITestOutputHelper o; public H7DebugTmp(ITestOutputHelper o) { this.o = o; }
    [Fact] public void Dbg()
    {
        var d = DeputyTests.Deputy;
        try { var b = new BrowserIEObject(1000, 157, 1000, 157); o.WriteLine(b.Selector.ToString()); o.WriteLine(b.NodeName);
          var r = new RecordMessage(1, 5, null); JObject res = r.result; b.BuildClickRecord(0, 0, null, ref res); o.WriteLine(res.ToString());
          foreach (var a in b.Ancestors) o.WriteLine(a.NodeName);
        } catch (Exception e) { o.WriteLine(e.ToString()); }
        try { var b = new BrowserIEObject(1000, 157, 1000, 157); var m = new RecordMessage(1, 5, null);
          var s2 = (JObject)b.Selector.DeepClone(); s2["html"]["index"] = 0;
          PluginManager.OnFindExtractPattern(ref m, b.Selector, s2); o.WriteLine(m.result.ToString()); } catch (Exception e) { o.WriteLine(e.ToString()); }
    }
}
