using System;
using System.Drawing;
using System.IO;

namespace TelsaBex
{
    // Optional branding art beside the exe (app.ico, logo.png); null when absent, and the forms paint their text fallback.
    internal static class AppResources
    {
        private static readonly Lazy<Icon?>  _icon = new(() => Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico"), p => new Icon(p)));
        private static readonly Lazy<Image?> _logo = new(() => Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.png"), Image.FromFile));

        public static Icon?  AppIcon => _icon.Value;
        public static Image? Logo    => _logo.Value;

        private static T? Load<T>(string path, Func<string, T> load) where T : class
        {
            try { return File.Exists(path) ? load(path) : null; }
            catch { return null; }
        }
    }
}
