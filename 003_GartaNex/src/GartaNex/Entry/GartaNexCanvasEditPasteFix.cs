/*
 * Installs two Win32 hooks bound to the calling thread so that keys pressed in a text box inside a
 * GH_Canvas become native edit messages instead of reaching the canvas. The WH_KEYBOARD hook maps
 * Ctrl+C/X/V/A/Z, Shift+Insert/Delete, Backspace, Alt+Backspace and Delete onto WM_COPY, WM_CUT,
 * WM_PASTE, EM_SETSEL, EM_UNDO, WM_CHAR and WM_CLEAR, sends each one straight to the focused
 * window and swallows the key. It also handles an Alt tap during a left-button drag by sending a
 * synthetic Alt press and release to the canvas and setting _altCopyArmed. The WH_GETMESSAGE hook
 * reads that flag, repainting the canvas on mouse moves and clearing the flag on release or
 * another button press. Install should run on the thread whose windows are to be covered, because
 * both hooks use its thread id.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GartaNex.Entry
{
  public static class GartaNexCanvasEditPasteFix
  {
    private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// Guards Install against installing twice. It is reset to false when installation throws and
    /// by Uninstall.
    /// </summary>
    private static bool _installed;

    // === 键盘钩子 Win32 ===
    private const int WH_KEYBOARD = 2;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int VK_BACK = 8;
    private const int VK_TAB = 9;
    private const int VK_ESCAPE = 0x1B;
    private const int VK_MENU = 0x12;     // Alt
    private const int VK_CONTROL = 0x11;
    private const int VK_SHIFT = 0x10;
    private const int VK_DELETE = 46;
    private const int VK_A = 65;
    private const int VK_C = 67;
    private const int VK_X = 88;
    private const int VK_V = 86;
    private const int VK_Z = 90;
    private const int VK_SPACE = 32;

    // === Hook API（DllImport 声明） ===

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr GetFocus();

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    private const int WM_COPY = 0x0301;
    private const int WM_CUT = 0x0300;
    private const int WM_PASTE = 0x0302;
    private const int WM_CLEAR = 0x0303;
    private const int WM_CHAR = 0x0102;
    private const int EM_SETSEL = 0x00B1;
    private const int EM_UNDO = 0x00C6;
    private const int VK_INSERT = 45;

    // === GETMESSAGE 钩子 ===

    private const int WH_GETMESSAGE = 3;
    private const int VK_LBUTTON = 1;
    private const int WM_MOUSEMOVE = 0x0200;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_MBUTTONDOWN = 0x0207;
    private const uint RDW_INVALIDATE = 0x0001;
    private const uint RDW_UPDATENOW = 0x0100;
    private static bool _altCopyArmed;      // 拖动中点按 Alt 后已切到复制
    private static bool _altDownEaten;      // 本次 Alt 已被活动拖动消费
    /// <summary>
    /// Window that gets forced repaints while a copy-drag is armed. It is set to the canvas found
    /// when Alt is tapped and updated on mouse moves over canvas-hosted windows.
    /// </summary>
    private static IntPtr _dragCanvasHwnd = IntPtr.Zero;

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);

    // === 钩子状态 ===
    private static IntPtr _getMessageHookHandle = IntPtr.Zero;
    /// <summary>
    /// The delegates are kept in static fields so the garbage collector cannot collect them while
    /// native code still calls the hooks through them.
    /// </summary>
    private static HookProc _getMessageHookDelegate;
    private static IntPtr _keyboardHookHandle = IntPtr.Zero;
    private static HookProc _keyboardHookDelegate;

    public static void Install()
    {
      if (_installed) return;
      _installed = true;
      try
      {
        // 键盘钩子（全程接管编辑框键盘）
        InstallKeyboardHook();
        Log("画布编辑框粘贴补丁已安装");
      }
      catch (Exception ex)
      {
        _installed = false;
        Log("画布编辑框粘贴补丁安装失败 " + ex.GetType().Name + ": " + ex.Message);
      }
    }

    public static void Uninstall()
    {
      UninstallKeyboardHook();
      _installed = false;
    }

    // === 键盘钩子安装 / 卸载 ===

    private static void InstallKeyboardHook()
    {
      if (_keyboardHookHandle != IntPtr.Zero) return;
      _keyboardHookDelegate = OnKeyboardHook;
      // 使用 thread-specified hook (dwThreadId = 当前线程ID)，仅拦截本线程消息
      _keyboardHookHandle = SetWindowsHookEx(WH_KEYBOARD, _keyboardHookDelegate, IntPtr.Zero, GetCurrentThreadId());
      // On failure the error is logged and the method returns, so the GETMESSAGE hook is not
      // attempted either.
      if (_keyboardHookHandle == IntPtr.Zero)
      {
        Log(string.Format("键盘钩子安装失败: Win32 error={0}", Marshal.GetLastWin32Error()));
        _keyboardHookDelegate = null;
        return;
      }
      Log(string.Format("键盘钩子已安装 (thread hook, handle=0x{0:X})", _keyboardHookHandle.ToInt64()));

      // === GETMESSAGE 钩子安装（消息层跟随 Alt 拖动复制）===
      if (_getMessageHookHandle != IntPtr.Zero) return;
      _getMessageHookDelegate = OnGetMessageHook;
      _getMessageHookHandle = SetWindowsHookEx(WH_GETMESSAGE, _getMessageHookDelegate, IntPtr.Zero, GetCurrentThreadId());
      if (_getMessageHookHandle == IntPtr.Zero)
      {
        Log(string.Format("GETMESSAGE 钩子安装失败: Win32 error={0}（回退 Alt 直投方案）", Marshal.GetLastWin32Error()));
        _getMessageHookDelegate = null;
      }
      else
      {
        Log(string.Format("GETMESSAGE 钩子已安装 (handle=0x{0:X})", _getMessageHookHandle.ToInt64()));
      }
    }

    /// <summary>
    /// Removes the GETMESSAGE hook first, then the keyboard hook. Each handle is zeroed so that a
    /// later InstallKeyboardHook can install again.
    /// </summary>
    private static void UninstallKeyboardHook()
    {
      if (_getMessageHookHandle != IntPtr.Zero)
      {
        UnhookWindowsHookEx(_getMessageHookHandle);
        _getMessageHookHandle = IntPtr.Zero;
        _getMessageHookDelegate = null;
      }
      if (_keyboardHookHandle != IntPtr.Zero)
      {
        UnhookWindowsHookEx(_keyboardHookHandle);
        _keyboardHookHandle = IntPtr.Zero;
        _keyboardHookDelegate = null;
      }
    }

    // === 键盘钩子回调 ===

    private static IntPtr OnKeyboardHook(int nCode, IntPtr wParam, IntPtr lParam)
    {
      try
      {
        // A negative nCode means the event must only be passed on, which the final CallNextHookEx
        // does.
        if (nCode >= 0)
        {
          int vk = wParam.ToInt32();
          // For WH_KEYBOARD, lParam bit 31 is the transition state (0 means pressed) and bit 30 is
          // the previous key state. A fresh press such as 0x380001 gives isKeyDown true and
          // wasDown false, and an auto-repeat gives both true.
          bool isKeyDown = (lParam.ToInt64() & 0x80000000L) == 0L; // bit 31 == 0 无符号检查
          bool wasDown = (lParam.ToInt64() & 0x40000000L) != 0L; // bit 30 == 1
          IntPtr focus = GetFocus();

          // The high bit 0x8000 of GetAsyncKeyState means the key is down at the moment of the
          // call.
          bool isAlt = (GetAsyncKeyState(VK_MENU) & 0x8000) != 0;
          bool isCtrl = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;
          bool isShift = (GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0;

          // ── Alt：拖动中点按 Alt 切换 GH 原生复制；无 GETMESSAGE 钩子时直投 ──
          if (vk == VK_MENU)
          {
            Control focusControl = focus != IntPtr.Zero ? Control.FromHandle(focus) : null;
            if (_getMessageHookHandle != IntPtr.Zero)
            {
              bool leftDown = (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0;
              // Only a fresh Alt press, made while the left button is held over a canvas-hosted
              // control, toggles copy mode: a second tap clears the flag. Either way, one Alt
              // press and release pair is sent to the canvas.
              if (isKeyDown && !wasDown && IsGhCanvasEditBox(focusControl) && leftDown)
              {
                IntPtr canvasHwnd = FindGhCanvasHwnd(focusControl);
                // Falls back to the focused window when no GH_Canvas ancestor is found.
                if (canvasHwnd == IntPtr.Zero)
                  canvasHwnd = focus;

                if (_altCopyArmed)
                {
                  Log("键盘钩子: 再次 Alt，切回 Drag 取消复制");
                  _altCopyArmed = false;
                }
                else
                {
                  Log("键盘钩子: 点按 Alt，切 GH 原生 Copy（强制重绘跟随） (focus=" + focusControl.GetType().Name + ")");
                  _altCopyArmed = true;
                  _dragCanvasHwnd = canvasHwnd;
                }
                InjectMenuKeyToggle(canvasHwnd);
                // Marks this Alt press so its repeats and its release are also swallowed.
                // Returning 1 keeps the key from the rest of the hook chain and from the target
                // window.
                _altDownEaten = true;
                return new IntPtr(1);
              }
              // Repeats of an eaten Alt are dropped. The matching key-up is dropped too and clears
              // _altDownEaten for the next press.
              if (isKeyDown && wasDown && _altDownEaten)
                return new IntPtr(1);
              if (!isKeyDown && _altDownEaten)
              {
                _altDownEaten = false;
                return new IntPtr(1);
              }
            }
            else if (focusControl != null && IsGhCanvasEditBox(focusControl))
            {
              if (isKeyDown)
                Log("键盘钩子: Alt DOWN 直投画布 (focus=" + focusControl.GetType().Name + ")");
              else
                Log("键盘钩子: Alt UP 直投画布 (focus=" + focusControl.GetType().Name + ")");
              SendMessage(focus, isKeyDown ? WM_KEYDOWN : WM_KEYUP, wParam, lParam);
              return new IntPtr(1);
            }
          }

          // ── Esc：取消拖动复制 ──
          if (isKeyDown && vk == VK_ESCAPE && _altCopyArmed)
          {
            _altCopyArmed = false;
            Log("拖动复制已取消: Esc");
          }

          // From here on, only key-down events in a TextBox under a GH_Canvas are rewritten.
          // Everything else, including all key-ups, goes to CallNextHookEx.
          Control control = Control.FromHandle(focus);
          TextBox textBox = control as TextBox;
          if (isKeyDown && textBox != null && IsGhCanvasEditBox(textBox))
          {
            // ── Shift+Insert → WM_PASTE ──
            if (vk == VK_INSERT && isShift)
            {
              Log("键盘钩子: Shift+Insert 注入 WM_PASTE");
              SendMessage(focus, WM_PASTE, IntPtr.Zero, IntPtr.Zero);
              return new IntPtr(1);
            }
            // ── Shift+Delete → WM_CUT ──
            if (vk == VK_DELETE && isShift)
            {
              Log("键盘钩子: Shift+Delete 注入 WM_CUT");
              SendMessage(focus, WM_CUT, IntPtr.Zero, IntPtr.Zero);
              return new IntPtr(1);
            }
            if (vk == VK_BACK)
            {
              // ── Alt+Backspace → EM_UNDO（编辑框撤销） ──
              if (isAlt)
              {
                Log("键盘钩子: Alt+Backspace 注入 EM_UNDO");
                SendMessage(focus, EM_UNDO, IntPtr.Zero, IntPtr.Zero);
                return new IntPtr(1);
              }
              // ── Backspace → WM_CHAR(0x08) 删除字符 ──
              Log("键盘钩子: Backspace 注入 WM_CHAR(0x08)");
              // wParam 8 is the backspace character and lParam 1 a repeat count of one, so the
              // edit control deletes the previous character as if it were typed.
              SendMessage(focus, WM_CHAR, new IntPtr(8), new IntPtr(1));
              return new IntPtr(1);
            }
            // ── Delete → WM_CLEAR 删除选区或光标后的一个字符 ──
            if (vk == VK_DELETE)
            {
              // With no selection and the caret before the end, one character after the caret is
              // selected so WM_CLEAR removes it. A high surrogate with a following unit selects
              // two UTF-16 units, so a text of a high and low surrogate with the caret at 0
              // selects 0–1. An existing selection is cleared as it is.
              if (textBox.SelectionLength <= 0 && textBox.SelectionStart < textBox.TextLength)
              {
                int start = textBox.SelectionStart;
                string text = textBox.Text;
                int length = 1;
                if (char.IsHighSurrogate(text[start]) && start + 1 < text.Length)
                  length = 2;
                textBox.Select(start, length);
              }
              Log("键盘钩子: Delete 注入 WM_CLEAR");
              SendMessage(focus, WM_CLEAR, IntPtr.Zero, IntPtr.Zero);
              return new IntPtr(1);
            }

            if (isCtrl)
            {
              bool delivered = false;
              switch (vk)
              {
                case VK_C:
                  SendMessage(focus, WM_COPY, IntPtr.Zero, IntPtr.Zero);
                  delivered = true;
                  break;
                case VK_X:
                  SendMessage(focus, WM_CUT, IntPtr.Zero, IntPtr.Zero);
                  delivered = true;
                  break;
                case VK_V:
                  SendMessage(focus, WM_PASTE, IntPtr.Zero, IntPtr.Zero);
                  delivered = true;
                  break;
                case VK_A:
                  // EM_SETSEL with start 0 and end -1 selects the whole text.
                  SendMessage(focus, EM_SETSEL, IntPtr.Zero, new IntPtr(-1));
                  delivered = true;
                  break;
                case VK_Z:
                  SendMessage(focus, EM_UNDO, IntPtr.Zero, IntPtr.Zero);
                  delivered = true;
                  break;
              }
              // Ctrl with any other key is not swallowed and continues down the hook chain.
              if (delivered)
              {
                Log(string.Format("键盘钩子: Ctrl+0x{0:X2} 注入原生消息 (ShortcutsEnabled={1}, ReadOnly={2})", vk, textBox.ShortcutsEnabled, textBox.ReadOnly));
                return new IntPtr(1);
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log("键盘钩子异常 " + ex.GetType().Name + ": " + ex.Message);
      }

      // Exceptions are logged and caught here so none propagate back to the native caller, and the
      // key then continues down the chain.
      return CallNextHookEx(_keyboardHookHandle, nCode, wParam, lParam);
    }

    // === GETMESSAGE 钩子回调 ===

    private static IntPtr OnGetMessageHook(int nCode, IntPtr wParam, IntPtr lParam)
    {
      try
      {
        if (nCode >= 0)
        {
          // lParam points to the MSG being retrieved. The first pointer-sized field is read as the
          // window handle and the int at byte offset 8 as the message id.
          IntPtr hwnd = Marshal.ReadIntPtr(lParam, 0);
          int msg = Marshal.ReadInt32(lParam, 8);

          // Any new left, right or middle button press ends armed copy mode.
          if (_altCopyArmed)
          {
            if (msg == WM_LBUTTONDOWN
              || msg == WM_RBUTTONDOWN
              || msg == WM_MBUTTONDOWN)
            {
              CancelAltCopy("鼠标按下");
            }
          }

          // While armed, each mouse move over a canvas-hosted window retargets _dragCanvasHwnd,
          // and the stored window is invalidated and repainted at once.
          if (_altCopyArmed && msg == WM_MOUSEMOVE)
          {
            Control control = Control.FromHandle(hwnd);
            if (control != null && IsGhCanvasEditBox(control))
              _dragCanvasHwnd = hwnd;
            if (_dragCanvasHwnd != IntPtr.Zero)
              RedrawWindow(_dragCanvasHwnd, IntPtr.Zero, IntPtr.Zero, RDW_INVALIDATE | RDW_UPDATENOW);
          }

          // For WH_GETMESSAGE, wParam bit 1 is PM_REMOVE, so the release counts only when the
          // message is actually taken from the queue and not when it is merely peeked.
          if (_altCopyArmed && msg == WM_LBUTTONUP && (wParam.ToInt64() & 1L) != 0L)
          {
            Log("GETMESSAGE 钩子: 松左键，GH 原生 Copy 建副本");
            _altCopyArmed = false;
          }
        }
      }
      catch (Exception ex)
      {
        Log("GETMESSAGE 钩子异常 " + ex.GetType().Name + ": " + ex.Message);
      }

      return CallNextHookEx(_getMessageHookHandle, nCode, wParam, lParam);
    }


    private static void CancelAltCopy(string reason)
    {
      _altCopyArmed = false;
      Log("拖动复制已取消: " + reason);
    }

    // 切换画布的 Alt 状态：向 hwnd 同步投递一次 Alt 的 WM_KEYDOWN / WM_KEYUP
    private static void InjectMenuKeyToggle(IntPtr hwnd)
    {
      // SendMessage is synchronous, so the canvas has handled both the press and the release
      // before the keyboard hook returns.
      SendMessage(hwnd, WM_KEYDOWN, new IntPtr(VK_MENU), new IntPtr(0x380001));       // scancode 0x38, repeat 1
      SendMessage(hwnd, WM_KEYUP, new IntPtr(VK_MENU), new IntPtr(unchecked((int)0xC0380001)));    // scancode 0x38, previous/transition 1
    }

    /// <summary>
    /// Walks up the parent chain, starting with the control itself, and returns the handle of the
    /// first control whose runtime type full name is GH_Canvas. It returns IntPtr.Zero for null or
    /// when none is found.
    /// </summary>
    private static IntPtr FindGhCanvasHwnd(Control control)
    {
      Control c = control;
      while (c != null)
      {
        if (c.GetType().FullName == "Grasshopper.GUI.Canvas.GH_Canvas") return c.Handle;
        c = c.Parent;
      }
      return IntPtr.Zero;
    }

    private static bool IsPrintableCharKey(int vk)
    {
      // For example, 13 is below 48 and is not space, so it returns false, while 100 falls in the
      // 96–111 keypad range and returns true.
      if (vk < 48) return vk == VK_SPACE; // 小于数字0的只有空格可打印
      if (vk <= 57) return true;    // 数字 0-9
      if (vk >= VK_A && vk <= VK_Z) return true; // 字母 A-Z
      if (vk >= 96 && vk <= 111)    // 数字键盘 0-9 和运算符 (*+-./)
        return true;
      if (vk >= 186 && vk <= 192)   // OEM 符号键 (;=,-./`)
        return true;
      if (vk >= 219 && vk <= 226)   // OEM 符号键 ([\]' 等)
        return true;
      return false;
    }

    /// <summary>
    /// Uses the same walk as FindGhCanvasHwnd but only reports whether a GH_Canvas was found. The
    /// control itself counts too, and null gives false.
    /// </summary>
    private static bool IsGhCanvasEditBox(Control control)
    {
      Control c = control;
      while (c != null)
      {
        if (c.GetType().FullName == "Grasshopper.GUI.Canvas.GH_Canvas") return true;
        c = c.Parent;
      }
      return false;
    }

    private static void Log(string message)
    {
      // Nothing is written unless the external log gate is enabled.
      if (!Rhino.Inside.AutoCAD.Interop.GartaNexLogGate.Enabled)
        return;

      try
      {
        // Each call creates the folder if needed and appends one timestamped line under the
        // roaming application data folder. The empty catch ignores any IO failure so logging
        // cannot throw out of a hook callback.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", "AlneVia");
        Directory.CreateDirectory(dir);
        File.AppendAllText(Path.Combine(dir, "pick-debug.log"), string.Format("[{0:HH:mm:ss.fff}] GartaNexCanvasEditPasteFix: {1}\r\n", DateTime.Now, message));
      }
      catch { }
    }
  }
}
