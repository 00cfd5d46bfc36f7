using System.Windows;
using System.Windows.Interop;

namespace ValroRio;

/// <summary>Janela invisível que recebe WM_CLOSE e encerra o app.</summary>
public partial class App
{
    const int WM_CLOSE = 0x0010;

    IntPtr CloseHookProc(IntPtr hwnd, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        if (msg == WM_CLOSE)
        {
            // Handled keeps the hidden window alive, and the exit is queued to run after the hook
            // returns.
            handled = true;
            Dispatcher.InvokeAsync(ExitApp);
        }
        return IntPtr.Zero;
    }
}
