// Stand-in for the Windows fonts. The engine draws its text in "Arial", and PdfIo.EnsureFonts asks
// only for the fonts Windows has. Off Windows this hands on to PDFsharp's own failsafe resolver,
// registered when the Core assembly loads, so every start can draw text.
using System.Runtime.CompilerServices;
using PdfSharp.Fonts;
using PdfSharp.Snippets.Font;

namespace PageBench.Core.Pdf;

internal static class WindowsFonts
{
    [ModuleInitializer]
    internal static void Register()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT && GlobalFontSettings.FontResolver is null)
            GlobalFontSettings.FontResolver = new FailsafeFontResolver();
    }
}
