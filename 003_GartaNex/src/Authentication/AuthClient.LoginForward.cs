/*
 * Exposes a public async login entry point that awaits SendLoginAsync with the same four arguments
 * and returns its AlneVia.AuthResult unchanged.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Authentication
{
    public static partial class AuthClient
    {
        public static async Task<AlneVia.AuthResult> LoginAsync(string serverUrl, string username, string password, string machineId)
        {
            // ConfigureAwait(false) lets the rest of this method run without returning to the
            // captured synchronization context.
            var res = await SendLoginAsync(serverUrl, username, password, machineId).ConfigureAwait(false);
            return res;
        }
    }
}
