/*
 * Builds keyboard input packets, each wrapped as a nested message in field 15 of a new Wire writer
 * and returned as bytes.
 */
using System;
using static SoldeLin.Compatibility.Wire;

namespace SoldeLin.Compatibility
{
    public static class ViewerKeyboardEvent
    {
        public static bool WindowsScans(string platform) { return string.Equals(platform, "Windows", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Virtual keys 1..255 go in field 3 with field 9 = 0. Windows hotkeys instead shift the
        /// key into field 4 with field 9 = 2, so key 0x41 becomes 4259840.
        /// </summary>
        public static byte[] Key(uint key, bool down, bool press, bool windowsHotkey, uint requestedMode)
        {
            if (key < 1 || key > 255 || requestedMode > 2) throw new ArgumentOutOfRangeException("key");
            return Packet(new Writer().Number(1, down ? 1u : 0).Number(2, press ? 1u : 0)
                .Number(windowsHotkey ? 4 : 3, windowsHotkey ? key << 16 : key).Number(9, windowsHotkey ? 2u : 0));
        }
        public static byte[] Scan(uint scan, bool down, bool press = false)
        {
            // Scan codes must lie within 1..255 or 57345..57599 (0xE001..0xE0FF), and field 9 is
            // 1.
            if (scan < 1 || scan > 255 && (scan < 57345 || scan > 57599)) throw new ArgumentOutOfRangeException("scan");
            return Packet(new Writer().Number(1, down ? 1u : 0).Number(2, press ? 1u : 0)
                .Number(4, scan).Number(9, 1));
        }
        public static byte[] Text(string text)
        {
            if (text == null || text.Length > 4096) throw new ArgumentException("Text length");
            return Packet(new Writer().Number(2, 1).Text(6, text).Number(9, 2));
        }
        private static byte[] Packet(Writer value) { return new Writer().Message(15, value).ToArray(); }
    }
}
