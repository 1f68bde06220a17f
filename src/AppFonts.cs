using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;

// Chooses the window's UI font and holds its family until the window is gone.
internal sealed class AppFonts : IDisposable
{
    private FontFamily family;

    public Font Create()
    {
        if (family == null)
        {
            // Segoe UI carries every Vietnamese diacritic; without it the system's message-box
            // font is used, as Windows dialogs do.
            using (InstalledFontCollection installed = new InstalledFontCollection())
            using (Font messageBox = SystemFonts.MessageBoxFont)
            {
                bool segoe = installed.Families.Any(delegate(FontFamily item) { return item.Name == "Segoe UI"; });
                family = new FontFamily(segoe ? "Segoe UI" : messageBox.FontFamily.Name);
            }
        }
        return new Font(family, 9f);
    }

    public void Dispose()
    {
        if (family != null) { family.Dispose(); family = null; }
    }
}
