/*
 * Public asynchronous entry point that passes all five arguments unchanged to
 * ChangePasswordInternalAsync and returns its AuthResult.
 */
using System.Threading.Tasks;
using AlneVia;

namespace App.Auth
{
	public static partial class AuthClient
	{
		public static async Task<AuthResult> ChangePasswordAsync(string serverUrl, string token, string machineId, string oldPassword, string newPassword)
		{
			// ConfigureAwait(false) lets the continuation run without returning to the caller's
			// synchronization context.
			return await ChangePasswordInternalAsync(serverUrl, token, machineId, oldPassword, newPassword).ConfigureAwait(false);
		}
	}
}
