namespace AntiDebug
{
    /// <summary>
    /// Runs from SessionStore's static constructor: a tampered assembly (AssemblyIntegrity)
    /// trips AntiReverse, so the licence gate refuses.
    /// </summary>
    public static class SecureBootstrap
    {
        public static void mn()
        {
            if (AlneVia.AssemblyIntegrity.IsBlocked)
            {
                AntiReverse.IsTripped = true;
                SessionStore.LogMessage("完整性 | 程序集被篡改，反逆向标志已置位");
            }
        }
    }
}
