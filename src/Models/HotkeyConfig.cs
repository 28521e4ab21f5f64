/*
 * One configurable global shortcut: a keyboard combination registered through RegisterHotKey, or a
 * mouse button served by HotkeyService's low-level mouse hook. Modifiers use the Win32 MOD_* bits
 * (Alt 0x1, Ctrl 0x2, Shift 0x4, Win 0x8), the same values as HotkeyService.MOD_*.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ScreenTranslator.Models
{
    [DataContract]
    public sealed class HotkeyConfig
    {
        [DataMember] public string ActionId { get; set; } = string.Empty;
        [DataMember] public string DisplayName { get; set; } = string.Empty;
        [DataMember] public uint Modifiers { get; set; }
        [DataMember] public uint VirtualKey { get; set; }

        /// <summary>
        /// Run-time registration state written by HotkeyService; not stored.
        /// </summary>
        public bool IsRegistered { get; set; }
        public string StatusMessage { get; set; } = string.Empty;

        /// <summary>
        /// VK_LBUTTON, VK_RBUTTON, VK_MBUTTON, VK_XBUTTON1 and VK_XBUTTON2: the codes the mouse hook
        /// produces, which cannot go through RegisterHotKey.
        /// </summary>
        public static bool IsMouseVirtualKey(uint vk)
        {
            return vk == 0x01 || vk == 0x02 || vk == 0x04 || vk == 0x05 || vk == 0x06;
        }

        /// <summary>
        /// For example Ctrl+Shift+T, Alt+Mouse4 or F8; "Не задано" when no key is set.
        /// </summary>
        public string ToReadableString()
        {
            if (VirtualKey == 0) return "Не задано";

            var parts = new List<string>();
            if ((Modifiers & 0x2) != 0) parts.Add("Ctrl");
            if ((Modifiers & 0x4) != 0) parts.Add("Shift");
            if ((Modifiers & 0x1) != 0) parts.Add("Alt");
            if ((Modifiers & 0x8) != 0) parts.Add("Win");
            parts.Add(KeyName(VirtualKey));
            return string.Join("+", parts);
        }

        private static string KeyName(uint vk)
        {
            switch (vk)
            {
                case 0x01: return "ЛКМ";
                case 0x02: return "ПКМ";
                case 0x04: return "СКМ";
                case 0x05: return "Mouse4";
                case 0x06: return "Mouse5";
            }
            // '0'-'9' and 'A'-'Z' share their virtual-key codes with the characters; VK_F1 is 0x70.
            if ((vk >= 0x30 && vk <= 0x39) || (vk >= 0x41 && vk <= 0x5A)) return ((char)vk).ToString();
            if (vk >= 0x70 && vk <= 0x87) return "F" + (vk - 0x70 + 1);
            return "0x" + vk.ToString("X2");
        }
    }
}
