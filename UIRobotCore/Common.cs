using System;
using System.Drawing.Imaging;
using System.IO;

/// <summary>
/// Constants, enums and small helpers shared by the runtime and the deputy.
/// </summary>
public static class Common
{
    public const int DEFAULT_TIMEOUT = 10000;
    public const int DEFAULT_KEYDELAY = 20;

    public enum MouseButtonType
    {
        left,
        right,
        middle,
    }

    public enum MouseActionType
    {
        click,
        dbclick,
        down,
        up,
    }

    public enum MouseCursorPosition
    {
        Center,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
    }

    public enum SimulateMode
    {
        UIA,
        Simulate,
        Message,
    }

    public enum TextMatchRule
    {
        instr,
        exactly,
        regex,
    }

    public enum SelectionMode
    {
        text,
        value,
        index,
    }

    /// <summary>MSAA role numbers (ROLE_SYSTEM_*) that the runtime compares with.</summary>
    public enum ControlType
    {
        Window = 9,
        List = 33,
        Text = 42,
        ComboBox = 46,
    }

    /// <summary>The selector's text encoding: a plain reversible escaping.</summary>
    public static string Encode(string s)
    {
        return s == null ? null : Uri.EscapeDataString(s);
    }

    public static string Decode(string s)
    {
        return s == null ? null : Uri.UnescapeDataString(s);
    }

    /// <summary>Keys that need KEYEVENTF_EXTENDEDKEY: the navigation block, right-hand modifiers, divide and num lock.</summary>
    public static bool IsVkExtended(int vk)
    {
        switch (vk)
        {
            case 0x21: case 0x22: case 0x23: case 0x24:     // PageUp, PageDown, End, Home
            case 0x25: case 0x26: case 0x27: case 0x28:     // arrows
            case 0x2C: case 0x2D: case 0x2E:                // PrintScreen, Insert, Delete
            case 0x5B: case 0x5C: case 0x5D:                // Windows keys, Apps
            case 0x6F: case 0x90:                           // Divide, NumLock
            case 0xA3: case 0xA5:                           // right Control, right Alt
                return true;
        }
        return false;
    }

    public static ImageFormat GuessImageFormat(string fileName)
    {
        switch (Path.GetExtension(fileName).ToLowerInvariant())
        {
            case ".jpg":
            case ".jpeg":
                return ImageFormat.Jpeg;
            case ".bmp":
                return ImageFormat.Bmp;
            case ".gif":
                return ImageFormat.Gif;
            case ".tif":
            case ".tiff":
                return ImageFormat.Tiff;
            default:
                return ImageFormat.Png;
        }
    }
}
