namespace iPrntRendCmd
{
    /// <summary>
    /// Return codes of the cleanup called by the console (InstallUtil.UninstallCleanup).
    /// </summary>
    enum RetCode
    {
        RETCODE_SUCCESS = 0
    }
}
