/*
 * Authenticates a machine by forwarding all three arguments to machine-token renewal and returning
 * its result unchanged.
 */
using System.Threading.Tasks;
using AlneVia;

namespace Authentication
{
    public static partial class AuthClient
    {
        public static async Task<AuthResult> AuthenticateAsync(string serverUrl, string token, string machineId)
        {
            // ConfigureAwait(false) lets the continuation skip resuming on the caller's
            // synchronization context.
            return await RenewMachineTokenAsync(serverUrl, token, machineId).ConfigureAwait(false);
        }
    }
}
