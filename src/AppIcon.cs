/*
 * Loads the embedded program icon on first use and caches one copy for windows and one at the
 * system small-icon size for the tray; if the resource is absent, both fall back to the stock
 * application icon.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace OrbitLauncher
{
    static class AppIcon
    {
        private static Icon? _window;
        private static Icon? _tray;

        private static Icon Load(Size? size)
        {
            using Stream? stream = typeof(AppIcon)
                .Assembly.GetManifestResourceStream("OrbitLauncher.ico");

            if (stream == null)
                return SystemIcons.Application;

            return size is null
                ? new Icon(stream)
                : new Icon(stream, size.Value);
        }

        public static Icon Window => _window ??= Load(null);

        public static Icon Tray => _tray ??= Load(SystemInformation.SmallIconSize);
    }
}
