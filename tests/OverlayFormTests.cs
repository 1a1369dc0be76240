/*
 * Builds an OverlayForm and fills it through Set with a room name, a corner code and a list of
 * people. It then checks the number of rows, the height of the rendered frame and where the window
 * sits on the primary screen.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Chorus.Tests {
    public class OverlayFormTests {
        static OverlayForm.Person Someone(string name) {
            return new OverlayForm.Person { Name = name };
        }

        [Fact]
        public void FrameHasARowPerPersonAndSitsInItsCorner() {
            using (var overlay = new OverlayForm("http://localhost:1")) {
                overlay.Set("Lounge", "tl", new List<OverlayForm.Person> { Someone("Amy") });
                // This is the height of the frame for a single row, the baseline that four rows
                // must exceed.
                int oneRow = overlay.LastFrame.Height;
                // The "br" corner code moves the overlay to the bottom right. The list covers
                // speaking, own, muted and deafened rows and an overlong name, which must still
                // take only one row.
                overlay.Set("Lounge", "br", new List<OverlayForm.Person> {
                    Someone("Amy"), new OverlayForm.Person { Name = "Ben", Speaking = true, Me = true },
                    new OverlayForm.Person { Name = "Cara", Muted = true, Deafened = true },
                    Someone("A name far too long to fit into the overlay's narrow rows"),
                });
                Assert.Equal(4, overlay.Rows);
                Assert.True(overlay.LastFrame.Height > oneRow);
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                // The window should sit 16 pixels in from the right and bottom edges of the
                // working area. For example, a working area whose right edge is 1920 and a form
                // 300 wide give a Left of 1604.
                Assert.Equal(area.Right - overlay.Width - 16, overlay.Left);
                Assert.Equal(area.Bottom - overlay.Height - 16, overlay.Top);
            }
        }
    }
}
