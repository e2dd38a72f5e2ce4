using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace ElneRel.Models
{
    /// <summary>
    /// Messages, shown in the downloader on loading
    /// </summary>
    [Serializable]
    [DataContract]
    public class Messages
    {
        /// <summary>
        /// Message, shown on load
        /// </summary>
        [DataMember]
        public string WelcomeMessage { get; set; }

        /// <summary>
        /// Other messages, rotating
        /// </summary>
        [DataMember]
        public IList<string> RotatingMessages { get; set; }

        /// <summary>
        /// Delay, in seconds before rotating messages are shown
        /// </summary>
        [DataMember]
        public int Delay { get; set; }

        /// <summary>
        /// Show time for each rotating message in seconds
        /// </summary>
        [DataMember]
        public int ShowTime { get; set; }
    }
}
