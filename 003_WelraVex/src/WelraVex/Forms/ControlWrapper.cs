using System;
using System.Windows.Forms;

namespace WelraVex.Forms
{
    /// <summary>
    /// A window handle taken once, so it can be handed to dialogs opened from other threads
    /// without touching the control there. A null window gives a null handle (no owner).
    /// </summary>
    internal class ControlWrapper : IWin32Window
    {
        public ControlWrapper(IWin32Window window)
        {
            Handle = window?.Handle ?? IntPtr.Zero;
        }

        public IntPtr Handle { get; }
    }
}
