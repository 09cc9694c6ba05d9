/*
 * The few newer Windows Forms members the files call that .NET Framework 4.8 lacks and no served
 * package gives, in their .NET Framework form.
 */
using System.Runtime.CompilerServices;

internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class Net48
{
    static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();
    const int EM_SETCUEBANNER = 0x1501;

    extension(Application)
    {
        /// <summary>.NET Framework reads the DPI awareness from the manifest; the process is made
        /// system aware here instead.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => mode == HighDpiMode.DpiUnaware || OrbitLauncher.Native.SetProcessDPIAware();
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>The dialog shows the description above the tree whatever this says.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
    }

    extension(TextBox box)
    {
        /// <summary>The grey text shown while the box is empty: the edit control's cue banner.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value);
                if (box.IsHandleCreated) OrbitLauncher.Native.SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, value);
                else box.HandleCreated += (_, _) => OrbitLauncher.Native.SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, box.PlaceholderText);
            }
        }
    }
}
