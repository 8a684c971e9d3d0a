using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SolteBex
{
    /// <summary>
    /// The look shared by every window: the colours of the browser's own pages, the scale of the
    /// screen, the brand fonts and the embedded resources.
    /// </summary>
    internal static class C
    {
        public static readonly Color Void = Color.FromArgb(0x09, 0x09, 0x10);
        public static readonly Color Surface = Color.FromArgb(0x17, 0x14, 0x21);
        public static readonly Color Raised = Color.FromArgb(0x21, 0x1c, 0x2e);
        public static readonly Color Edge = Color.FromArgb(0x93, 0x8c, 0xad);
        /// <summary>The pages' hairline, rgba(214,197,255,.15), laid over Void.</summary>
        public static readonly Color Line = Color.FromArgb(0x28, 0x25, 0x34);
        public static readonly Color Ink = Color.FromArgb(0xf6, 0xf1, 0xff);
        public static readonly Color Muted = Color.FromArgb(0xb6, 0xb1, 0xc5);
        public static readonly Color Subtle = Color.FromArgb(0x8b, 0x85, 0x9d);
        public static readonly Color Accent = Color.FromArgb(0xce, 0xb7, 0xf6);

        /// <summary>Screen pixels per 96-dpi pixel.</summary>
        public static float Scale = 1f;

        public static int S(float pixels) => (int)Math.Round(pixels * Scale);

        private static readonly PrivateFontCollection fonts = new PrivateFontCollection();
        private static FontFamily family;

        /// <summary>A font of size scaled pixels, in Chakra Petch when it loaded, else the system's sans.</summary>
        public static Font Font(float size, FontStyle style = FontStyle.Regular) =>
            new Font(family ?? FontFamily.GenericSansSerif, size * Scale, style, GraphicsUnit.Pixel);

        public static void LoadFonts()
        {
            foreach (var name in new[] { "chakra_petch_regular", "chakra_petch_medium", "chakra_petch_semibold" })
                using (var stream = Resource("assets/fonts/" + name + ".ttf"))
                {
                    if (stream == null || stream.Length == 0) continue;
                    var bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                    // The collection reads the font from this memory for as long as it lives, so it is never freed.
                    IntPtr at = Marshal.AllocCoTaskMem(bytes.Length);
                    Marshal.Copy(bytes, 0, at, bytes.Length);
                    fonts.AddMemoryFont(at, bytes.Length);
                }
            family = fonts.Families.FirstOrDefault();
        }

        public static Stream Resource(string name) => typeof(C).Assembly.GetManifestResourceStream(name);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        /// <summary>Windows 10 and 11 draw the title bar dark, and 11 in this colour; elsewhere nothing changes.</summary>
        public static void DarkTitleBar(IntPtr handle, Color colour)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            int dark = 1, caption = colour.R | colour.G << 8 | colour.B << 16;
            DwmSetWindowAttribute(handle, 20, ref dark, 4);
            DwmSetWindowAttribute(handle, 35, ref caption, 4);
        }
    }
}
