/*
 * Runs a password change as an explicit async state machine that returns an AlneVia.AuthResult.
 * MoveNext posts the token, machine id and both passwords as JSON, awaits the HTTP response and,
 * unless it is null or OK, awaits the body and passes it to EvaluateResponse. The state field
 * records which await is pending, so a resumed MoveNext skips to that step. LoginStateMachine
 * holds the login inputs and a pending awaiter for an AuthResult.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Authentication;

public static partial class AuthClient
{
	[StructLayout(LayoutKind.Auto)]
	private struct ChangePasswordStateMachine : IAsyncStateMachine
	{
		/// <summary>
		/// Holds -1 while running, 0 while the HTTP call is pending, 1 while the body read is
		/// pending, and -2 once the result or exception is set.
		/// </summary>
		public int state;

		public AsyncTaskMethodBuilder<AlneVia.AuthResult> builder;

		public string token;

		public string machineId;

		public string oldPassword;

		public string newPassword;

		public string serverUrl;

		private HttpResponseMessage response;

		private ConfiguredTaskAwaitable<HttpResponseMessage>.ConfiguredTaskAwaiter httpAwaiter;

		private ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter bodyAwaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int num = state;
			AlneVia.AuthResult result;
			try
			{
				try
				{
					// On resume, the saved awaiter is cleared and the state reset to -1 before
					// GetResult, so MoveNext is not re-entered at the same await.
					if (num == 0)
					{
						ConfiguredTaskAwaitable<HttpResponseMessage>.ConfiguredTaskAwaiter httpWaiter = httpAwaiter;
						httpAwaiter = default(ConfiguredTaskAwaitable<HttpResponseMessage>.ConfiguredTaskAwaiter);
						state = num = -1;
						response = httpWaiter.GetResult();
					}
					else if (num != 1)
					{
						// Null inputs are sent as empty strings, so the JSON always carries all
						// four keys.
						Dictionary<string, object> dictionary = new Dictionary<string, object>
						{
							["token"] = token ?? string.Empty,
							["machineId"] = machineId ?? string.Empty,
							["oldPassword"] = oldPassword ?? string.Empty,
							["newPassword"] = newPassword ?? string.Empty
						};
						ConfiguredTaskAwaitable<HttpResponseMessage>.ConfiguredTaskAwaiter httpWaiter = AuthClient.PostJsonAsync(serverUrl, "/api/auth/passwd", dictionary).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
						if (!httpWaiter.IsCompleted)
						{
							state = num = 0;
							httpAwaiter = httpWaiter;
							// Returning here leaves the task pending. State 0 sends the next
							// MoveNext call to the first branch.
							builder.AwaitUnsafeOnCompleted(ref httpWaiter, ref this);
							return;
						}
						response = httpWaiter.GetResult();
					}
					try
					{
						if (num == 1)
						{
							ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter bodyWaiter = bodyAwaiter;
							bodyAwaiter = default(ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter);
							state = num = -1;
							result = EvaluateResponse(bodyWaiter.GetResult());
						}
						else if (response == null)
						{
							// A null response is reported as a network error without reading any
							// body.
							result = AlneVia.AuthResult.Fail(AlneVia.AuthStatus.NetworkError, "服务器连接异常，请检查网络后重试");
						}
						else if (response.StatusCode == HttpStatusCode.OK)
						{
							// Success carries no token and DateTime.MinValue as its time, and the
							// body is never read.
							result = AlneVia.AuthResult.Ok(null, DateTime.MinValue);
						}
						else
						{
							ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter bodyWaiter = AuthClient.ReadResponseAsync(response).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
							if (!bodyWaiter.IsCompleted)
							{
								state = num = 1;
								bodyAwaiter = bodyWaiter;
								builder.AwaitUnsafeOnCompleted(ref bodyWaiter, ref this);
								return;
							}
							result = EvaluateResponse(bodyWaiter.GetResult());
						}
					}
					finally
					{
						// Only disposes once the response is handled. When the body read suspends,
						// num is 1 and the response stays open for the resumed call.
						if (num < 0 && response != null)
						{
							((IDisposable)response).Dispose();
						}
					}
				}
				catch (Exception ex)
				{
					// Failures from the request or from evaluation become a NetworkError result,
					// so the task completes with a result instead of faulting.
					result = AlneVia.AuthResult.Fail(AlneVia.AuthStatus.NetworkError, "网络连接失败：" + ex.Message);
				}
			}
			catch (Exception exception)
			{
				state = -2;
				builder.SetException(exception);
				return;
			}
			state = -2;
			builder.SetResult(result);
		}

		/// <summary>
		/// Maps 400 to ServerError, using the server's message or a default password-rule text. A
		/// 401 whose signature check fails becomes InvalidCredentials. Any other status, including
		/// a 401 that passes the check, goes to BuildAuthResult with its numeric code.
		/// </summary>
		private AlneVia.AuthResult EvaluateResponse(string body)
		{
			if (response.StatusCode == HttpStatusCode.BadRequest)
			{
				string message = AuthClient.ExtractErrorMessage(body);
				return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.ServerError, string.IsNullOrEmpty(message) ? "新密码不符合要求（需≥8位且包含字母和数字）" : message);
			}
			if (response.StatusCode == HttpStatusCode.Unauthorized && !AuthClient.VerifyResponseSignature(response, body))
			{
				string message = AuthClient.ExtractErrorMessage(body);
				return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.InvalidCredentials, string.IsNullOrEmpty(message) ? "原密码错误" : message);
			}
			return AuthClient.BuildAuthResult((int)response.StatusCode, body);
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			builder.SetStateMachine(stateMachine);
		}
	}

	[StructLayout(LayoutKind.Auto)]
	private partial struct LoginStateMachine : IAsyncStateMachine
	{
		public int state;

		public AsyncTaskMethodBuilder<AlneVia.AuthResult> builder;

		public string serverUrl;

		public string username;

		public string password;

		public string machineId;

		/// <summary>
		/// Holds the pending AuthResult awaiter between MoveNext calls.
		/// </summary>
		private ConfiguredTaskAwaitable<AlneVia.AuthResult>.ConfiguredTaskAwaiter tokenAwaiter;
	}
}
