/*
 * Public token-refresh entry point that hands its arguments to the class's internal refresh
 * method.
 */
using System.Threading.Tasks;
using AlneVia;

namespace App.Auth
{
    public static partial class AuthClient
    {
        public static async Task<AuthResult> RefreshTokenAsync(string serverUrl, string token)
        {
            // ConfigureAwait(false) skips resuming on the caller's synchronization context.
            return await RefreshTokenInternalAsync(serverUrl, token).ConfigureAwait(false);
        }
    }

}
