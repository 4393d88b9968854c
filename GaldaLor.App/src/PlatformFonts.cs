using System;
using System.IO;
using System.Linq;

namespace GaldaLor.App;

/// <summary>
/// Belgeye gömülecek TTF yolu — macOS'ta Arial ve benzerleri, diğer platformlarda Windows font yolları
/// denenir. Hiçbiri bulunamazsa null.
/// </summary>
public static class PlatformFonts
{
    /// <summary>
    /// Tried in order and the first existing file wins, so Arial takes precedence over Verdana and
    /// Tahoma.
    /// </summary>
    private static readonly string[] MacCandidates =
    [
        "/System/Library/Fonts/Supplemental/Arial.ttf",
        "/Library/Fonts/Arial.ttf",
        "/System/Library/Fonts/Supplemental/Verdana.ttf",
        "/System/Library/Fonts/Supplemental/Tahoma.ttf",
    ];

    private static readonly string[] WindowsCandidates =
    [
        @"C:\Windows\Fonts\arial.ttf",
        @"C:\Windows\Fonts\segoeui.ttf",
        @"C:\Windows\Fonts\tahoma.ttf",
    ];

    /// <summary>
    /// Resolved once at type initialisation; a font installed later is not picked up until restart.
    /// </summary>
    public static string? DefaultTtf { get; } =
        (OperatingSystem.IsMacOS() ? MacCandidates : WindowsCandidates).FirstOrDefault(File.Exists);
}
