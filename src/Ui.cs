using System.Drawing;
using System.Drawing.Drawing2D;

namespace Chorus {
    static class Ui {
        public static readonly Color Bg = Color.FromArgb(0x12, 0x13, 0x18);

        // A placeholder for the app's art: a purple disc drawn in code.
        public static readonly Icon AppIcon = MakeIcon();

        static Icon MakeIcon() {
            using (var bmp = new Bitmap(32, 32)) {
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var brush = new SolidBrush(Color.FromArgb(107, 92, 255)))
                        g.FillEllipse(brush, 1, 1, 30, 30);
                    g.FillEllipse(Brushes.White, 10, 10, 12, 12);
                }
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }
}
