using ScreenTranslator.Models;
using Xunit;

namespace ScreenTranslator.Tests
{
    public sealed class HotkeyConfigTests
    {
        [Theory]
        [InlineData(0x2u | 0x4u, 0x54u, "Ctrl+Shift+T")]
        [InlineData(0x8u | 0x1u | 0x2u, 0x37u, "Ctrl+Alt+Win+7")]
        [InlineData(0x1u, 0x05u, "Alt+Mouse4")]
        [InlineData(0x0u, 0x77u, "F8")]
        [InlineData(0x4u, 0xBAu, "Shift+0xBA")]
        [InlineData(0x2u, 0x0u, "Не задано")]
        public void ToReadableString_NamesModifiersInOrderAndTheKey(uint modifiers, uint vk, string expected)
        {
            var config = new HotkeyConfig { Modifiers = modifiers, VirtualKey = vk };

            Assert.Equal(expected, config.ToReadableString());
        }

        [Fact]
        public void IsMouseVirtualKey_OnlyForTheHookButtonCodes()
        {
            Assert.True(HotkeyConfig.IsMouseVirtualKey(0x04));
            Assert.True(HotkeyConfig.IsMouseVirtualKey(0x06));
            Assert.False(HotkeyConfig.IsMouseVirtualKey(0x03));
            Assert.False(HotkeyConfig.IsMouseVirtualKey(0x54));
        }
    }
}
