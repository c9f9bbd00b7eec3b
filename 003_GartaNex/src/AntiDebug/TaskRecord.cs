/*
 * Plain data holder for one task's code, text and timestamps, with public fields and no logic or
 * validation.
 */
using System;
using System.Timers;
using System.Windows.Forms;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Microsoft.CSharp;
using Autodesk.AutoCAD.Interop.Common;


namespace AntiDebug
{
    public sealed class TaskRecord
    {
        public string Code;
        public DateTime CreatedAt;
        /// <summary>
        /// Nullable, like CompletedAt, so it can be absent; non-nullable dates default to
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? ModifiedAt;
        public DateTime? CompletedAt;
        public DateTime StartedAt;
        public string Title;
        public string Description;
        public string Notes;
        public DateTime ExpiresAt;
    }
}
