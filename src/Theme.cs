/*
 * Defines a fixed palette of warm brown, cream and peach colours as static readonly fields, set
 * once by the type initializer and shared across the assembly.
 */
using System.Drawing;
namespace RalteVio.Launcher
{
    internal static class Theme
    {
        /// <summary>
        /// The three-argument Color.FromArgb sets alpha to 255, so every colour here is fully
        /// opaque. Color is a struct and the fields are readonly, so callers cannot change these
        /// values.
        /// </summary>
        public static readonly Color Cocoa = Color.FromArgb(42, 31, 27);
        public static readonly Color Cocoa2 = Color.FromArgb(58, 44, 39);
        public static readonly Color Deep = Color.FromArgb(33, 24, 21);
        public static readonly Color Cream = Color.FromArgb(255, 245, 230);
        public static readonly Color Muted = Color.FromArgb(199, 173, 153);
        public static readonly Color Peach = Color.FromArgb(237, 153, 110);
        public static readonly Color Apricot = Color.FromArgb(255, 184, 140);
        public static readonly Color Ink = Color.FromArgb(56, 41, 31);
        public static readonly Color Line = Color.FromArgb(74, 56, 48);
        public static readonly Color Error = Color.FromArgb(255, 156, 133);
        public static readonly Color DisabledFill = Color.FromArgb(90, 72, 64);
        public static readonly Color DisabledText = Color.FromArgb(168, 147, 132);
    }
}
