/*
 * Checks that KeyboardHook.VirtualKey maps a DOM KeyboardEvent.code string to its Windows
 * virtual-key number, for example KeyA to 0x41 and F24 to 0x87. It gives 0 for codes outside the
 * mapping, malformed forms such as F25, F01 or Keya, an empty string and null.
 */
using Xunit;

namespace Chorus.Tests {
    public class KeyboardHookTests {
        [Theory]
        [InlineData("KeyA", 0x41)]
        [InlineData("KeyZ", 0x5A)]
        [InlineData("Digit0", 0x30)]
        [InlineData("Digit9", 0x39)]
        [InlineData("F1", 0x70)]
        [InlineData("F24", 0x87)]
        [InlineData("Numpad7", 0x67)]
        [InlineData("Space", 0x20)]
        [InlineData("ArrowDown", 0x28)]
        [InlineData("ShiftRight", 0xA1)]
        [InlineData("ControlLeft", 0xA2)]
        [InlineData("Slash", 0xBF)]
        [InlineData("Backquote", 0xC0)]
        [InlineData("F25", 0)]
        [InlineData("F01", 0)]
        [InlineData("Keya", 0)]
        [InlineData("MediaPlayPause", 0)]
        [InlineData("", 0)]
        [InlineData(null, 0)]
        public void VirtualKeyFollowsTheDomCode(string code, int vk) {
            Assert.Equal(vk, KeyboardHook.VirtualKey(code));
        }
    }
}
