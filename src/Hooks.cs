using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WordPeek;

/// <summary>
/// Global low-level mouse and keyboard hooks. Windows calls them on the thread that installed
/// them (the UI thread) and waits for each answer, so the handlers only queue their work.
/// Injected input is passed over: the Ctrl+C that Uia.ViaCopy sends isn't the user's.
/// </summary>
public sealed class Hooks : IDisposable
{
    public event Action<Native.POINT, int>? MouseDown, MouseUp;
    public event Action<Native.POINT, bool>? MouseMove;
    public event Action? Other, AltDown, AltUp;
    public event Action<int>? KeyDown;
    /// <summary>Asked at once when the left button goes down while Alt is held; true swallows that click, down and up.</summary>
    public Func<Native.POINT, bool>? AltClick;
    public bool AltHeld { get; private set; }

    /// <summary>Kept referenced while the hooks are installed (Native.HookProc's note).</summary>
    readonly Native.HookProc mouseProc, keyProc;
    readonly IntPtr mouseHook, keyHook;
    bool leftDown, swallowUp, altUsed;
    int clicks;
    uint lastDownTime;
    Native.POINT lastDown;

    public Hooks()
    {
        mouseProc = OnMouse;
        keyProc = OnKey;
        using var self = Process.GetCurrentProcess();
        var module = Native.GetModuleHandle(self.MainModule!.ModuleName);
        mouseHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, mouseProc, module, 0);
        keyHook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, keyProc, module, 0);
        if (mouseHook == IntPtr.Zero || keyHook == IntPtr.Zero)
            Log.Write("입력 후크 설치 실패: " + Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Alt served WordPeek, so its release must not open the focused app's menu bar: a key
    /// press in between cancels that.
    /// </summary>
    public void MarkAltUsed() => altUsed = true;

    IntPtr OnMouse(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var m = Marshal.PtrToStructure<Native.MSLLHOOKSTRUCT>(lParam);
            if ((m.flags & Native.LLMHF_INJECTED) == 0)
                switch ((int)wParam)
                {
                    case Native.WM_LBUTTONDOWN:
                        // A press within the double-click time and a few pixels of the last one
                        // adds to its count, so a double-click's up carries 2.
                        bool again = m.time - lastDownTime <= Native.GetDoubleClickTime()
                            && Math.Abs(m.pt.X - lastDown.X) <= 4 && Math.Abs(m.pt.Y - lastDown.Y) <= 4;
                        clicks = again ? clicks + 1 : 1;
                        lastDownTime = m.time;
                        lastDown = m.pt;
                        if (AltHeld && AltClick?.Invoke(m.pt) == true)
                        {
                            altUsed = true;
                            swallowUp = true;
                            return 1;
                        }
                        leftDown = true;
                        MouseDown?.Invoke(m.pt, clicks);
                        break;
                    case Native.WM_LBUTTONUP:
                        if (swallowUp) { swallowUp = false; return 1; }
                        leftDown = false;
                        MouseUp?.Invoke(m.pt, clicks);
                        break;
                    case Native.WM_MOUSEMOVE:
                        MouseMove?.Invoke(m.pt, leftDown);
                        break;
                    case Native.WM_RBUTTONDOWN or Native.WM_MBUTTONDOWN or Native.WM_MOUSEWHEEL or Native.WM_MOUSEHWHEEL:
                        Other?.Invoke();
                        break;
                }
        }
        return Native.CallNextHookEx(mouseHook, nCode, wParam, lParam);
    }

    IntPtr OnKey(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var k = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
            if ((k.flags & Native.LLKHF_INJECTED) == 0)
            {
                int vk = (int)k.vkCode;
                bool down = (int)wParam is Native.WM_KEYDOWN or Native.WM_SYSKEYDOWN;
                if (vk is Native.VK_MENU or Native.VK_LMENU or Native.VK_RMENU)
                {
                    if (down)
                    {
                        // Auto-repeat sends more downs while the key is held; only the first counts.
                        if (!AltHeld) { AltHeld = true; altUsed = false; AltDown?.Invoke(); }
                    }
                    else
                    {
                        AltHeld = false;
                        // 0xE8 is an unassigned key: pressing it does nothing but cancel the menu.
                        if (altUsed) Native.SendKeys((0xE8, false), (0xE8, true));
                        altUsed = false;
                        AltUp?.Invoke();
                    }
                }
                else if (down) KeyDown?.Invoke(vk);
            }
        }
        return Native.CallNextHookEx(keyHook, nCode, wParam, lParam);
    }

    public void Dispose()
    {
        Native.UnhookWindowsHookEx(mouseHook);
        Native.UnhookWindowsHookEx(keyHook);
    }
}
