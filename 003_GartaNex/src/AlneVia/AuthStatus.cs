namespace AlneVia
{
    public enum AuthStatus
    {
        Success,
        // AuthResult.Ok sets Success while callers test Ok: both names are the same value.
        Ok = Success,
        NetworkError,
        InvalidCredentials,
        MachineLimitExceeded,
        AccountExpired,
        ServerError
    }
}
