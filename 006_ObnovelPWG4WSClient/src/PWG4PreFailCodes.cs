namespace Obnovel.PWG4.WS.Client
{
    /// <summary>
    /// Codes a client returns when a call fails before the server answers, the same numbers the
    /// other clients use for those cases.
    /// </summary>
    public static class PWG4PreFailCodes
    {
        public const int GenericError = -998;
        public const int ServerGenericError = -999;
        public const int RemotePCCommandError = -997;
    }
}
