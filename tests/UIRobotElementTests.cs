using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Automation;
using Newtonsoft.Json.Linq;
using UIRobotCore;
using Xunit;

namespace Backend.Tests
{
    // The jobs act on the shared desktop (cursor, focus, values), so they run alone.
    [CollectionDefinition("UIRobotDesktop", DisableParallelization = true)]
    public class UIRobotDesktopCollection { }

    /// <summary>The runtime's jobs through UIRobotElement on the stand-in desktop.</summary>
    [Collection("UIRobotDesktop")]
    public class UIRobotElementTests
    {
        /// <summary>
        /// Options string for the jobs: post window messages instead of real input.
        /// </summary>
        private const string Message = "{\"sSimulate\":\"message\"}";
        /// <summary>
        /// Options string for the jobs: simulated input.
        /// </summary>
        private const string Simulate = "{\"sSimulate\":\"simulate\"}";

        /// <summary>
        /// Each access searches for the window again by class and title.
        /// </summary>
        private static AutomationElement Form => Window("#32770", "Order Form");
        private static AutomationElement Inventory => Window("InventoryWindow", "Inventory");

        private static AutomationElement Window(string cls, string title) =>
            AutomationElement.FromHandle(DesktopUtils.FindChildren(IntPtr.Zero, cls, title).First());

        private static UIRobotElement Uia(AutomationElement parent, ControlType type) =>
            new UIRobotElement(parent.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, type)));

        private static UIRobotElement Uia(AutomationElement parent, string name) =>
            new UIRobotElement(parent.FindAll(TreeScope.Subtree, Condition.TrueCondition).Cast<AutomationElement>().First(e => e.Current.Name == name));

        private static SystemAccessibleObject Acc(string name) =>
            SystemAccessibleObject.FromWindow(new IntPtr(Inventory.Current.NativeWindowHandle), AccessibleObjectID.OBJID_CLIENT)
                .Children.First(c => c.Name == name);

        private static UIRobotElement Msaa(SystemAccessibleObject acc, Rectangle? rect = null) =>
            new UIRobotElement(Inventory, acc.IAccessible, acc.ChildID, rect ?? acc.Location);

        private static Point Cursor()
        {
            User32.GetCursorPos(out User32.POINT p);
            return new Point(p.x, p.y);
        }

        [Fact]
        public void MouseAction_InvokesClicksAtOffsetPointPostsAndRefusesZeroSize()
        {
            UIRobotElement express = Uia(Form, ControlType.CheckBox);
            bool before = express.UiElementGetCheck();
            express.MouseAction();                                  // UIA: the pattern acts
            Assert.Equal(!before, express.UiElementGetCheck());

            UIRobotElement gift = Uia(Inventory, "Gift wrap");
            before = gift.UiElementGetCheck();
            StringWriter log = new StringWriter();                  // the stand-in logs each input event
            TextWriter stderr = Console.Error;
            // Stderr is put back in finally, so a throwing job can't leave it redirected for later
            // tests.
            Console.SetError(log);
            try
            {
                gift.MouseAction("left", "click", 0, "{\"sSimulate\":\"Simulate\",\"sCursorPosition\":\"bottomright\"," +
                    "\"iCursorOffsetX\":-5,\"iCursorOffsetY\":-4,\"sKeyModifiers\":\"Ctrl\"}");
            }
            finally
            {
                Console.SetError(stderr);
            }
            // bottomright with offset -5,-4 puts the click at 635,320, so the element's corner is
            // 640,324. The modifier goes down before the button and comes up after it.
            Assert.Matches("(?s)key 0x11 down.*mouse left down 635,320.*mouse left up 635,320.*key 0x11 up", log.ToString());
            Assert.Equal(!before, gift.UiElementGetCheck());
            gift.MouseAction("left", "click", 0, Message);          // posted to the window that holds it
            Assert.Equal(before, gift.UiElementGetCheck());

            // A zero-size rect gives no point to click, so the job throws.
            Exception ex = Assert.Throws<Exception>(() => Msaa(Acc("Submit"), Rectangle.Empty).MouseAction("left", "click", 0, Simulate));
            Assert.Equal("Element operate exception", ex.Message);
        }

        [Fact]
        public void MouseHover_MovesToTheElementCentre()
        {
            Uia(Form, ControlType.Button).MouseHover(0);
            // The button covers 260,60 at 80x24, so its centre is 300,72.
            Assert.Equal(new Point(300, 72), Cursor());
        }

        [Fact]
        public void KeyboardInputText_SetValue_PressKey_IntoTheEdit()
        {
            UIRobotElement edit = Uia(Form, ControlType.Edit);
            // true empties the field before typing and false appends, as the stop test also relies
            // on.
            edit.KeyboardInputText("abc", true);
            edit.KeyboardInputText("def", false);
            Assert.Equal("abcdef", edit.UiElementGetValue());
            edit.KeyboardInputText("gh", false, 0, 0, Message);
            Assert.Equal("abcdefgh", edit.UiElementGetValue());
            edit.KeyboardPressKey(0x141);                           // Shift + 'A'
            Assert.Equal("abcdefghA", edit.UiElementGetValue());
            edit.UiElementSetValue("World");
            Assert.Equal("World", edit.UiElementGetValue());
        }

        [Fact]
        public void TextJobs_OnTheTextAreaThroughUIA()
        {
            UIRobotElement notes = Uia(Inventory, "Notes");
            Assert.Equal("First line of notes\r\nSecond line with Apple\r\nThird line", notes.TextGet());
            // "line" occurs three times, so a count of 3 passes and 4 fails.
            Assert.True(notes.TextExists("line", "instr", 3));
            Assert.False(notes.TextExists("line", "instr", 4));
            // exactly compares against a whole line.
            Assert.True(notes.TextExists("Third line", "exactly"));
            Assert.False(notes.TextExists("Third", "exactly"));
            // "apple$" only matches if case is ignored and $ matches at the end of each line.
            Assert.True(notes.TextExists("apple$", "regex"));
            // When the text is found, the element's own selector comes back; when it isn't, "{}"
            // does.
            Assert.Equal(notes.GetSelector(), notes.TextFind("Apple"));
            Assert.Equal("{}", notes.TextFind("Pear"));

            notes.TextHover("Apple");
            Point p = Cursor();
            Assert.True(new Rectangle(460, 180, 380, 100).Contains(p));
            notes.TextClick("Third", "instr", 1, "left", "click", 0, Simulate);
            // "Third" is on a lower line than "Apple", so the cursor moves down.
            Assert.True(Cursor().Y > p.Y);
        }

        [Fact]
        public void TextJobs_OnAnMsaaElementThroughTheTextCapture()
        {
            UIRobotElement fruits = Msaa(Acc("Fruits"));
            Assert.Equal("Apple\r\nBanana\r\nCherry", fruits.TextGet());
            Assert.True(fruits.TextExists("an", "instr", 2));       // "Banana" holds "an" twice
            Assert.Equal("Apple\nBanana\nCherry", fruits.UiElementGetValue());   // no MSAA value: the text capture
            Assert.Contains("Cherry", fruits.TextFind("^ch", "regex"));
            Assert.Equal("{}", fruits.TextFind("Pear"));

            fruits.TextHover("Cherry", "exactly");
            Assert.InRange(Cursor().Y, 114, 138);
            fruits.TextClick("Apple", "instr", 1, "left", "click", 0, Simulate);
            // 62–86 is the Apple row's screen span (y 62, height 24).
            Assert.InRange(Cursor().Y, 62, 86);

            // A drawn string is one piece, the spaces between its words kept.
            Assert.Contains("Notes", Msaa(Acc("Notes")).TextFind("with Apple"));
            Assert.Equal("Gift wrap", Msaa(Acc("Gift wrap")).TextGet());
        }

        [Fact]
        public void Selector_Children_Ancestor()
        {
            UIRobotElement edit = Uia(Form, ControlType.Edit);
            JObject sel = JObject.Parse(edit.GetSelector());
            Assert.Equal("Order Form", (string)sel["wnd"][0]["title"]);
            Assert.Equal("Edit", (string)sel["wnd"].Last["cls"]);
            // Ancestor 1 is the parent window's selector.
            Assert.Equal(new UIRobotElement(Form).GetSelector(), edit.UiElementGetAncestor(1));

            JArray kids = JArray.Parse(new UIRobotElement(Form).UiElementGetChildren());
            Assert.Equal(5, kids.Count);
            Assert.Equal(1004, (int)kids[3]["wnd"].Last["ctrlid"]);
            // A child's entry is written as the child's own selector writes it, its name encoded.
            Assert.Contains(JObject.Parse(Uia(Inventory, "Gift wrap").GetSelector()),
                JArray.Parse(new UIRobotElement(Inventory).UiElementGetChildren()), JToken.EqualityComparer);

            UIRobotElement fruits = Msaa(Acc("Fruits"));
            JArray items = JArray.Parse(fruits.UiElementGetChildren());
            Assert.Equal(3, items.Count);
            Assert.Equal("Cherry", (string)items[2]["ctrl"].Last["name"]);
            Assert.Equal(fruits.GetSelector(), Msaa(Acc("Fruits").Children[2]).UiElementGetAncestor(1));
        }

        [Fact]
        public void Check_OnUiaAndMsaaCheckBoxes()
        {
            foreach (UIRobotElement box in new[] { Uia(Form, ControlType.CheckBox), Msaa(Acc("Gift wrap")) })
            {
                box.UiElementSetCheck(true);
                // Setting true twice leaves the box checked, so setting is not a toggle.
                box.UiElementSetCheck(true);
                Assert.True(box.UiElementGetCheck());
                box.UiElementSetCheck(false);
                Assert.False(box.UiElementGetCheck());
            }
        }

        [Fact]
        public void Select_ByTextIndexValue_AndMissingItem()
        {
            UIRobotElement colours = Uia(Form, ControlType.List);
            foreach (UIRobotElement list in new[] { colours, Msaa(Acc("Fruits")) })
            {
                // A bare number and a JSON array are both accepted as an index.
                list.UiElementSetSelect("1", "index");
                Assert.Equal("[1]", list.UiElementGetSelect("index"));
                string second = (string)JArray.Parse(list.UiElementGetSelect())[0];
                list.UiElementSetSelect("[2]", "index");
                Assert.Equal("[2]", list.UiElementGetSelect("index"));
                list.UiElementSetSelect(second);
                Assert.Equal("[\"" + second + "\"]", list.UiElementGetSelect("text"));
                Exception ex = Assert.Throws<Exception>(() => list.UiElementSetSelect("Purple"));
                Assert.Equal("Item not exist.", ex.Message);
            }
            // Selecting by value is checked on the UIA list only.
            colours.UiElementSetSelect("Blue", "value");
            Assert.Equal("[\"Blue\"]", colours.UiElementGetSelect("value"));
        }

        [Fact]
        public void GetRect_RelativeToParentRootAndScreen()
        {
            UIRobotElement edit = Uia(Form, ControlType.Edit), apple = Msaa(Acc("Fruits").Children[0]);
            Assert.Equal("{\"x\":40,\"y\":60,\"width\":200,\"height\":24}", edit.UiElementGetRect("screen"));
            // The form sits at 20,20 on screen and is both parent and root, so both give 40-20,
            // 60-20.
            Assert.Equal("{\"x\":20,\"y\":40,\"width\":200,\"height\":24}", edit.UiElementGetRect("parent"));
            Assert.Equal("{\"x\":20,\"y\":40,\"width\":200,\"height\":24}", edit.UiElementGetRect("root"));
            Assert.Equal("{\"x\":462,\"y\":62,\"width\":176,\"height\":24}", apple.UiElementGetRect("screen"));
            // The list is at 460,60 and Inventory at 440,20, so Apple is at 2,2 in its parent and
            // 22,42 in the root.
            Assert.Equal("{\"x\":2,\"y\":2,\"width\":176,\"height\":24}", apple.UiElementGetRect("parent"));
            Assert.Equal("{\"x\":22,\"y\":42,\"width\":176,\"height\":24}", apple.UiElementGetRect("root"));
        }

        private static int[] Pixels(Bitmap b) =>
            Enumerable.Range(0, b.Width * b.Height).Select(i => b.GetPixel(i % b.Width, i / b.Width).ToArgb()).ToArray();

        [Fact]
        public void ScreenShot_SavesTheElementsPixels()
        {
            string dir = Path.Combine(Path.GetTempPath(), "uirobot-test"), file = Path.Combine(dir, "ok.png");
            try
            {
                Uia(Form, ControlType.Button).UiElementScreenShot(file);
                using (Bitmap shot = new Bitmap(file))
                using (Bitmap screen = new Bitmap(80, 24))
                {
                    using (Graphics g = Graphics.FromImage(screen))
                        g.CopyFromScreen(260, 60, 0, 0, screen.Size);
                    Assert.Equal(new Size(80, 24), shot.Size);
                    // More than one colour, so a blank image can't pass.
                    Assert.True(Pixels(shot).Distinct().Count() > 1);
                    Assert.Equal(Pixels(screen), Pixels(shot));
                }
            }
            finally
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void DataScrap_GivesTheTableRows()
        {
            // An empty argument gives the whole table, header row first.
            Assert.Equal("[[\"Name\",\"Qty\"],[\"Apple\",\"5\"],[\"Banana\",\"12\"]]", new UIRobotElement(Inventory).UiElementDataScrap(""));
        }

        [Fact]
        public void StopRequest_EndsTypingAtTheNextDelay()
        {
            UIRobotElement edit = Uia(Form, ControlType.Edit);
            // Empties the edit so the final value shows what was typed.
            edit.KeyboardInputText("", true);
            // The stop flag is static and shared, so it is cleared in finally.
            UIRobot.IsStopRequested = true;
            try
            {
                edit.KeyboardInputText("xyz", false, 0, 0, Message);
            }
            finally
            {
                UIRobot.IsStopRequested = false;
            }
            // Only "x" gets in before the stop is seen at the next delay.
            Assert.Equal("x", edit.UiElementGetValue());
        }
    }
}
