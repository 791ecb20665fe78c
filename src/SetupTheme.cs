using System.Drawing;

namespace MelvoTia;

internal static class SetupTheme
{
    internal static readonly Color BgDeep = Color.FromArgb(17, 19, 25);
    internal static readonly Color Field = Color.FromArgb(29, 32, 41);
    internal static readonly Color Border = Color.FromArgb(54, 59, 72);
    internal static readonly Color Accent = Color.FromArgb(62, 136, 247);
    internal static readonly Color TextPrimary = Color.FromArgb(236, 238, 243);
    internal static readonly Color TextSecondary = Color.FromArgb(168, 174, 188);
    internal static readonly Color TextMuted = Color.FromArgb(112, 118, 134);
}
