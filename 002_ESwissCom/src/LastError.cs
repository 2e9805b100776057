namespace ESwissCom
{
    /// <summary>
    /// The last error of a sign-in or search, shared by all callers; GetLastError and
    /// GetLastErrorDetailed hand it back to the host.
    /// </summary>
    internal static class LastError
    {
        public static string Message;
        public static string Description;
    }
}
