namespace _dordaVo.Archiver.Enums
{
    /// <summary>
    /// Exit codes of 7-Zip (see 7-zip.chm) https://www.7-zip.org/download.html
    /// </summary>
    public enum SevenZipExitCode
    {
        NO_ERROR = 0,
        WARNING = 1,
        FATAL_ERROR = 2,
        USER_ERROR = 7,
        MEMORY_ERROR = 8,
        WRONG_PATH = 10,
        USER_BREAK = 255
    }
}
