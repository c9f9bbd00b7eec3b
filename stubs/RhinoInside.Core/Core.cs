// Stand-in for the Rhino.Inside.AutoCAD framework (Core, Core.State, Services, UI.Resources.Models): plain stand-in, not the real product.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rhino.Inside.AutoCAD.Core.Interfaces;

namespace Rhino.Inside.AutoCAD.Core
{
    public enum RhinoInsideMode { Rhino, Grasshopper }

    public enum ChangeType { AddedOrUpdated, Erased }
}

namespace Rhino.Inside.AutoCAD.Core.State
{
    public static class ApplicationState
    {
        public static bool IsShuttingDown { get; set; }
    }
}

namespace Rhino.Inside.AutoCAD.Services
{
    public class LoggerService
    {
        public static LoggerService Instance { get; } = new LoggerService();
        readonly List<string> _errors = new List<string>();

        public IReadOnlyList<string> Errors { get { lock (_errors) return _errors.ToArray(); } }

        public void LogError(Exception exception, string message)
        {
            var line = $"[{DateTime.Now:HH:mm:ss}] {message} {exception?.GetType().Name}: {exception?.Message}".Trim();
            lock (_errors) _errors.Add(line);
            Console.Error.WriteLine(line);
        }
    }
}

namespace Rhino.Inside.AutoCAD.UI.Resources.Models
{
    // The splash screen without a window: its clip plays for MediaDuration after Show; a failure message goes to standard error.
    public class LoadingScreenManager
    {
        static readonly TimeSpan MediaDuration = TimeSpan.FromMilliseconds(300);
        readonly Stopwatch _clock = new Stopwatch();

        public LoadingScreenManager(IRhinoInsideAutoCadApplication application) { }

        public bool IsMediaPlayedToEnd => _played && _clock.Elapsed >= MediaDuration;

        bool _played;
        public void Show() { _played = true; _clock.Restart(); }
        public void Close() => _clock.Stop();
        public void ShowFailureMessage(string message) => Console.Error.WriteLine(message);
    }
}
