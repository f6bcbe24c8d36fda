using System;
using System.Runtime.InteropServices;

namespace MilaTra
{
    /// <summary>
    /// Low-level keyboard hook of the manager.
    /// </summary>
    public static class WindowsKeyInterceptor
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private static IntPtr _hookId = IntPtr.Zero;

        /// <summary>
        /// Removes the hook if one is installed; without one it does nothing. Never throws.
        /// </summary>
        public static void UninstallHook()
        {
            if (_hookId == IntPtr.Zero) return;
            try
            {
                UnhookWindowsHookEx(_hookId);
            }
            catch (Exception ex)
            {
                Logger.Warn($"UninstallHook failed: {ex.Message}");
            }
            _hookId = IntPtr.Zero;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);
    }
}
