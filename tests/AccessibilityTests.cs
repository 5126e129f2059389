using System;
using Newtonsoft.Json.Linq;
using ServerPlugins;
using Xunit;

namespace Backend.Tests
{
    // Selectors built and replayed by DesktopObject over the accessibility helpers, on the stand-in desktop.
    public class AccessibilityTests
    {
        [Fact]
        public void WindowSelectorOfTheOrderFormEdit()
        {
            var edit = new DesktopObject(100, 70, 100, 70);
            JObject sel = edit.Selector;

            var wnd = (JArray)sel["wnd"];
            Assert.Equal(2, wnd.Count);
            Assert.False(string.IsNullOrEmpty((string)wnd[0]["app"]));
            Assert.Equal("#32770", (string)wnd[0]["cls"]);
            Assert.Equal("Order Form", (string)wnd[0]["title"]);
            Assert.Equal("Edit", (string)wnd[1]["cls"]);
            Assert.Equal(1001, (int)wnd[1]["ctrlid"]);
            // The edit's entry has no idx, and the selector still replays to the same object
            // below.
            Assert.Null(wnd[1]["idx"]);
            Assert.Null(sel["ctrl"]);

            JObject attrs = edit.GetAttributeMap(false);
            Assert.Equal("Edit", (string)attrs["cls"]);
            Assert.Equal(1001, (int)attrs["ctrlid"]);
            // pid is given only when the full attribute map is asked for.
            Assert.Null(attrs["pid"]);
            JObject all = edit.GetAttributeMap(true);
            foreach (string key in new[] { "handle", "app", "pid", "style" })
                Assert.NotNull(all[key]);

            // Replaying the selector from the node handle must give back an equal object.
            Assert.Equal(edit, new DesktopObject(edit.NodeHandle, sel));
        }

        [Fact]
        public void ElementSelectorOfAListItemReplays()
        {
            var banana = new DesktopObject(500, 100, 500, 100);
            JObject sel = banana.Selector;

            var ctrl = (JArray)sel["ctrl"];
            Assert.Equal(2, ctrl.Count);
            Assert.Equal("ROLE_SYSTEM_LIST", (string)ctrl[0]["role"]);
            Assert.Equal("Fruits", (string)ctrl[0]["name"]);
            Assert.Equal("ROLE_SYSTEM_LISTITEM", (string)ctrl[1]["role"]);
            Assert.Equal("Banana", (string)ctrl[1]["name"]);
            Assert.Null(ctrl[1]["idx"]);

            Assert.Equal(banana, new DesktopObject(banana.NodeHandle, sel));
            Assert.True(banana.Validate(sel));

            JObject cherry = (JObject)sel.DeepClone();
            cherry["ctrl"][1]["name"] = "Cherry";
            // A name that differs from the element's makes Validate fail.
            Assert.False(banana.Validate(cherry));

            // Without its name the item is the second list item of Fruits.
            JObject unnamed = (JObject)sel.DeepClone();
            ((JObject)unnamed["ctrl"][1]).Remove("name");
            // idx counts from zero, so the second item gives 1.
            Assert.Equal(1, (int)banana.RebuildSelector(unnamed)["ctrl"][1]["idx"]);

            JObject missing = (JObject)sel.DeepClone();
            missing["ctrl"][1]["name"] = "Durian";
            // A name that matches no item throws a plain Exception with the message "Not found".
            Assert.Equal("Not found", Assert.Throws<Exception>(() => new DesktopObject(banana.NodeHandle, missing)).Message);
        }

        [Fact]
        public void RoleNamesGoBothWays()
        {
            Assert.Equal("ROLE_SYSTEM_PUSHBUTTON", DesktopUtils.Role2String(43));
            Assert.Equal(43, DesktopUtils.String2Role("ROLE_SYSTEM_PUSHBUTTON"));
            // An unknown role name comes back unchanged after the round trip.
            Assert.Equal("custom", DesktopUtils.Role2String(DesktopUtils.String2Role("custom")));
        }
    }
}
