using System;
using System.IO;
using System.Linq;
using System.Windows.Automation;
using UIRobotCore;

namespace Examples
{
    /// <summary>
    /// The caller's part of the runtime: takes elements of the desktop, one through UI Automation
    /// and one through MSAA (IAccessible, child id, rect), into UIRobotElement and runs its jobs.
    /// </summary>
    static class UIRobotCoreExample
    {
        public static void Run()
        {
            // #32770 is the Win32 dialog class. Window throws when no window has this class and
            // title.
            AutomationElement form = Window("#32770", "Order Form");
            AutomationElement inventory = Window("InventoryWindow", "Inventory");
            // The native handle is kept for the MSAA lookup further down.
            IntPtr hInventory = new IntPtr(inventory.Current.NativeWindowHandle);

            using (UIRobotElement edit = new UIRobotElement(Child(form, ControlType.Edit)))
            {
                Show("Edit GetSelector", edit.GetSelector());
                // Only this first call passes bEmptyField true. The value read back shows what the
                // field holds after both calls.
                edit.KeyboardInputText("Hello", true);
                edit.KeyboardInputText(" world", false);
                Show("Edit value after typing", edit.UiElementGetValue());
                edit.KeyboardInputText("!", false, option: "{\"sSimulate\":\"message\"}");
                Show("Edit value after message typing", edit.UiElementGetValue());
                edit.UiElementSetValue("Set by value");
                Show("Edit value after UiElementSetValue", edit.UiElementGetValue());
                // 0x31 is the virtual-key code of the '1' key.
                edit.KeyboardPressKey(0x31);
                Show("Edit value after KeyboardPressKey '1'", edit.UiElementGetValue());
                // The same rect is asked for relative to three origins so they can be compared.
                Show("Edit rect (parent)", edit.UiElementGetRect());
                Show("Edit rect (root)", edit.UiElementGetRect("root"));
                Show("Edit rect (screen)", edit.UiElementGetRect("screen"));
                Show("Edit ancestor 1", edit.UiElementGetAncestor(1));
            }
            using (UIRobotElement ok = new UIRobotElement(Child(form, ControlType.Button)))
            {
                ok.MouseAction();
                // A zero timeout, with the cursor position and offsets given in the JSON option.
                ok.MouseAction("left", "click", 0, "{\"sSimulate\":\"simulate\",\"sCursorPosition\":\"TopLeft\",\"iCursorOffsetX\":4,\"iCursorOffsetY\":4}");
                ok.MouseHover(0);
                string png = Path.Combine(Path.GetTempPath(), "uirobot-ok.png");
                ok.UiElementScreenShot(png);
                // FileInfo.Length throws when the shot was not written, so this line also proves
                // the file exists.
                Show("OK clicked, hovered, shot", png + " (" + new FileInfo(png).Length + " bytes)");
            }
            using (UIRobotElement express = new UIRobotElement(Child(form, ControlType.CheckBox)))
            {
                express.UiElementSetCheck(true);
                Show("Express checked", express.UiElementGetCheck());
            }
            using (UIRobotElement list = new UIRobotElement(Child(form, ControlType.List)))
            {
                list.UiElementSetSelect("Green");
                Show("ListBox selection (text)", list.UiElementGetSelect());
                Show("ListBox selection (index)", list.UiElementGetSelect("index"));
            }
            Show("Order Form children", new UIRobotElement(form).UiElementGetChildren());

            // First throws InvalidOperationException when no direct child is named "Notes".
            using (UIRobotElement notes = new UIRobotElement(inventory.FindAll(TreeScope.Children, Condition.TrueCondition)
                .Cast<AutomationElement>().First(e => e.Current.Name == "Notes")))
            {
                Show("Notes TextGet", notes.TextGet());
                Show("Notes TextExists 'apple' (regex)", notes.TextExists("apple", "regex"));
                Show("Notes TextFind 'Apple'", notes.TextFind("Apple"));
                notes.TextClick("Apple");
                notes.TextHover("Third", "instr");
            }
            Show("Inventory DataScrap", new UIRobotElement(inventory).UiElementDataScrap(""));

            // The MSAA path: the element is built from the window's AutomationElement plus the
            // IAccessible, child id and location of an MSAA child.
            SystemAccessibleObject client = SystemAccessibleObject.FromWindow(hInventory, AccessibleObjectID.OBJID_CLIENT);
            SystemAccessibleObject gift = client.Children.First(c => c.Name == "Gift wrap");
            using (UIRobotElement giftWrap = new UIRobotElement(inventory, gift.IAccessible, gift.ChildID, gift.Location))
            {
                giftWrap.UiElementSetCheck(true);
                Show("Gift wrap (MSAA) checked", giftWrap.UiElementGetCheck());
                Show("Gift wrap (MSAA) selector", giftWrap.GetSelector());
                Show("Gift wrap (MSAA) rect (root)", giftWrap.UiElementGetRect("root"));
            }
            SystemAccessibleObject fruits = client.Children.First(c => c.Name == "Fruits");
            using (UIRobotElement fruitList = new UIRobotElement(inventory, fruits.IAccessible, fruits.ChildID, fruits.Location))
            {
                Show("Fruits (MSAA) TextGet via text capture", fruitList.TextGet());
                Show("Fruits (MSAA) TextFind 'Cherry'", fruitList.TextFind("Cherry", "exactly"));
                fruitList.UiElementSetSelect("Cherry");
                Show("Fruits (MSAA) selection", fruitList.UiElementGetSelect());
                Show("Fruits (MSAA) children", fruitList.UiElementGetChildren());
            }
        }

        /// <summary>
        /// The first window that matches both class and title is used; First throws when there is
        /// none.
        /// </summary>
        private static AutomationElement Window(string cls, string title)
        {
            return AutomationElement.FromHandle(DesktopUtils.FindChildren(IntPtr.Zero, cls, title).First());
        }

        /// <summary>
        /// Only direct children are searched. FindFirst returns null when none has this control
        /// type.
        /// </summary>
        private static AutomationElement Child(AutomationElement parent, ControlType type)
        {
            return parent.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, type));
        }

        private static void Show(string job, object answer)
        {
            Console.WriteLine(job + ": " + answer);
        }
    }
}
