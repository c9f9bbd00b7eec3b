/*
 * Reads an HTTP response body as text with an empty-string fallback, and forwards auth requests
 * unchanged to the refresh sender.
 */
using System.Net.Http;
using System.Threading.Tasks;
using AlneVia;

namespace Authentication
{
	public static partial class AuthClient
	{
		private static async Task<string> ReadBodyAsync(HttpResponseMessage resp)
		{
			string result;
			try
			{
				if (resp == null || resp.Content == null)
				{
					result = string.Empty;
				}
				else
				{
					result = await resp.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
				}
			}
			catch
			{
				// Read failures are swallowed, so callers get empty text rather than an exception.
				result = string.Empty;
			}
			return result;
		}

		private static async Task<AuthResult> AuthRequestAsync(string serverUrl, string token, string machineId)
		{
			return await SendRefreshAsync(serverUrl, token, machineId).ConfigureAwait(continueOnCapturedContext: false);
		}
	}
}
