/*
 * Runs a caller's action and turns any exception into a logged error instead of letting it
 * propagate. For AutoCAD runtime exceptions the message includes the ErrorStatus. If logging
 * itself fails, that failure is swallowed as well.
 */
using Autodesk.AutoCAD.Runtime;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.Services;
using System;

namespace Rhino.Inside.AutoCAD.Interop
{
    public class AutocadGuard : IAutocadGuard
    {
        /// <summary>
        /// Run returns normally whether the handler succeeds or fails, so callers can't detect a
        /// failure from the return value.
        /// </summary>
        public void Run(Action handler, string context)
        {
            try
            {
                handler();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                var message = $"{context} failed with AutoCAD ErrorStatus {ex.ErrorStatus}.";
                LogFailure(ex, message);
            }
            catch (System.Exception ex)
            {
                var message = context + " failed.";
                LogFailure(ex, message);
            }
        }

        private void LogFailure(System.Exception exception, string message)
        {
            try
            {
                LoggerService.Instance.LogError(exception, message);
            }
            catch
            {
                // Swallow logging issues to avoid cascading failures.
            }
        }
    }
}
