/*
 * Stand-in for the downloader library the models use (MultiSegmentDownloader): the error of a
 * download whose target drive has less free space than what remains to download.
 */
using System;

namespace MultiSegmentDownloader.Exceptions
{
    [Serializable]
    public class OutOfDiskException : Exception
    {
        public OutOfDiskException() : base("There is not enough free space on the disk.")
        {
        }
    }
}
