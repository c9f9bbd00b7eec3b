/*
 * Works out once whether the running assembly file passes a native key-status check, then caches
 * the verdict. Ensure runs the check on first use and reuses its result, and both Current and
 * IsBlocked go through Ensure. Only a Tampered verdict counts as blocked.
 */
using System;
using System.IO;
using AntiDebug;
 
namespace AlneVia
{
    internal static class AssemblyIntegrity
    {
        public enum State { Unknown, DevBuild, Valid, Tampered }

        private static State _state = State.Unknown;

        public static State Current => Ensure();
        public static bool IsBlocked => Ensure() == State.Tampered;

        public static State Ensure()
        {
            // The check runs only while the state is Unknown, and each later call returns the
            // stored verdict.
            if (_state == State.Unknown) _state = CheckInternal();
            return _state;
        }

        private static State CheckInternal()
        {
            try
            {
                string path = typeof(AssemblyIntegrity).Assembly.Location;
                // If the assembly has no file path on disk, it counts as a development build and
                // is not blocked.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return State.DevBuild;
                // The native code maps to a state: 0 becomes DevBuild, 2 becomes Valid, and any
                // other value, such as 1 or -1, becomes Tampered.
                int code = NativeAuthenticator.CheckKeyStatus(path);
                if (code == 0) return State.DevBuild;
                if (code == 2) return State.Valid;
                return State.Tampered;
            }
            catch (Exception e)
            {
                // A failed check does not block. It is logged and treated as DevBuild, so
                // IsBlocked stays false.
                SessionStore.LogMessage($"完整性 | 校验异常按 DevBuild 放行: {e.Message}");
                return State.DevBuild;
            }
        }
    }
}
