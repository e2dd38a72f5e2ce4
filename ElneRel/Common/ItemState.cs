namespace ElneRel.Common
{
    /// <summary>
    /// The state of a download row in the window.
    /// </summary>
    public enum ItemState
    {
        Working,
        Paused,
        Ended,
        EndedWithError,
        Unpacking,
        UnpackingFailed
    }
}
