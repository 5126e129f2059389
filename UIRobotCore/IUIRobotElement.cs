namespace UIRobotCore
{
    /// <summary>
    /// What a caller can do with one UI element.
    /// </summary>
    interface IUIRobotElement
    {
        /// <summary>
        /// Answers the selector of this element; the MSAA element in the examples is asked for one
        /// too.
        /// </summary>
        string GetSelector();
        /// <summary>
        /// Defaults to a left click. option is a JSON object string, as the examples pass it, for
        /// example {"sSimulate":"message"}.
        /// </summary>
        void MouseAction(string sButton = "left", string sType = "click", int iTimeOut = Common.DEFAULT_TIMEOUT, string option = null);
        void MouseHover(int iTimeOut, string option = null);
        void KeyboardInputText(string sText, bool bEmptyField, int iDelayBetweenKeys = Common.DEFAULT_KEYDELAY, int iTimeOut = Common.DEFAULT_TIMEOUT, string option = null);
        void KeyboardPressKey(int iKeyCode, int iDelayBetweenKeys = Common.DEFAULT_KEYDELAY, int iTimeOut = Common.DEFAULT_TIMEOUT, string option = null);
        /// <summary>
        /// sRule picks how sText is matched. It is "instr" by default, and the examples also pass
        /// "regex" and "exactly".
        /// </summary>
        void TextClick(string sText, string sRule = "instr", int iOccurrence = 1, string sButton = "left", string sType = "click", int iTimeOut = Common.DEFAULT_TIMEOUT, string option = null);
        void TextHover(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = Common.DEFAULT_TIMEOUT, string option = null);
        string TextFind(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = Common.DEFAULT_TIMEOUT, string option = null);
        bool TextExists(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = Common.DEFAULT_TIMEOUT, string option = null);
        string TextGet(int iTimeOut = Common.DEFAULT_TIMEOUT, string option = null);
        string UiElementGetChildren(string option = null);
        bool UiElementGetCheck(string option = null);
        void UiElementSetCheck(bool bCheck = true, string option = null);
        /// <summary>
        /// sMode is "text" by default; the examples also ask for "index".
        /// </summary>
        string UiElementGetSelect(string sMode = "text", string option = null);
        void UiElementSetSelect(string arrItem, string sMode = "text", string option = null);
        string UiElementGetAttribute(string sAttribute, string option = null);
        void UiElementSetAttribute(string sAttribute, string sValue, string option = null);
        string UiElementGetValue(string option = null);
        void UiElementSetValue(string sValue, string option = null);
        /// <summary>
        /// sRelative is "parent" by default; the examples also pass "root" and "screen".
        /// </summary>
        string UiElementGetRect(string sRelative = "parent", string option = null);
        void UiElementScreenShot(string sFile, string sMode = "content", string option = null);
        string UiElementDataScrap(string objExtractMetaData, string option = null);
        string UiElementGetAncestor(int upLevels, string option = null);
    }
}
