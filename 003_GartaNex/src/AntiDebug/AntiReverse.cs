namespace AntiDebug
{
    /// <summary>
    /// Compromised flag read by the licence gate; once tripped it stays set for the process.
    /// </summary>
    public static class AntiReverse
    {
        public static bool IsTripped { get; internal set; }
    }
}
