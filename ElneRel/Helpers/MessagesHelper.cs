/*
 * Holds the current welcome and rotating messages in memory and mirrors them to a
 * DataContractSerializer XML file under the user's Documents folder. Instances come only from
 * Load, which reads the saved file and gets null on any failure. Until a valid set is assigned,
 * the getter therefore returns a shared empty default. The setter rejects null or empty sets,
 * swaps the reference under a lock, and then writes the file outside the lock. Errors while saving
 * are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElneRel.Models;

namespace ElneRel.Helpers
{
    class MessagesHelper
    {
        static readonly string MessagesSavePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            @"dordaVo\Braberel\Downloader\Messages");
        const string MessagesInfoFileName = "MessagesInfo.dat";
        /// <summary>
        /// This single instance is returned by reference to every caller while nothing has been
        /// loaded or assigned.
        /// </summary>
        static readonly Messages DefaultMessage = new Messages {WelcomeMessage = string.Empty, RotatingMessages = new List<string>()};

        private Messages messages;
        private object lockObject = new object();

        public Messages Messages
        {
            get
            {
                lock (lockObject)
                {
                    return messages ?? DefaultMessage;
                }
            }
            set
            {
                // A set without rotating messages is ignored, so a blank reply never replaces or
                // overwrites messages already held.
                if (value == null || value.RotatingMessages==null || !value.RotatingMessages.Any()) return;
                lock (lockObject)
                {
                    messages = value;
                }
                SaveToFile(value);
            }
        }

        /// <summary>
        /// Private, so Load is the only way to get an instance with its file state applied.
        /// </summary>
        MessagesHelper()
        {
        }

        public static MessagesHelper Load()
        {
            MessagesHelper helper = new MessagesHelper();
            helper.messages = helper.LoadFromFile();
            return helper;
        }

        private void SaveToFile(Messages messagesToSave)
        {
            try
            {
                string path = Path.Combine(MessagesSavePath, MessagesInfoFileName);
                // Has no effect if the folder already exists; it is needed before the first save.
                Directory.CreateDirectory(MessagesSavePath);
                Serializer<Messages> ser = new Serializer<Messages>();
                ser.SerializeObject(path, messagesToSave);
            }
            catch (Exception)
            {
            }
        }

        private Messages LoadFromFile()
        {
            try
            {
                Serializer<Messages> ser = new Serializer<Messages>();
                return ser.DeSerializeObject(Path.Combine(MessagesSavePath, MessagesInfoFileName));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
