/*
 * Represents one pending download row: it holds a serial code and a display name and exposes a
 * command that hands the serial code, with true, to the callback supplied by its creator.
 */
using GalaSoft.MvvmLight;
using System;
using System.Linq;

using System.Windows.Input;
using GalaSoft.MvvmLight.Command;

namespace ElneRel.ViewModel
{
    public class PendingDownloaderViewModel : ViewModelBase
    {
        private Action<string, bool> downloadCallback { get; set; }
        private string instrumentName;

        public string InstrumentName
        {
            get { return instrumentName; }
        }


        private string serialCode;

        public string SerialCode
        {
            get { return serialCode; }
        }
     
        public ICommand DownloadCommand { get; private set; }

        public PendingDownloaderViewModel()
        {
            DownloadCommand = new RelayCommand(StartDownload);
        }

        public PendingDownloaderViewModel(string serialCode, string name, Action<string, bool> callbackAction) : this()        {
            this.serialCode = serialCode;

            // A non-empty name is used as given; an empty one is derived from the serial code.
            if(name.Length > 0)
            {
                instrumentName = name;
            } else
            {
                instrumentName = getInstrumentName();
            }
           
            downloadCallback = callbackAction;
        }

        private string getInstrumentName()
        {
            // For example "StringEnsemble-Pro-X12-(Win)" keeps "StringEnsemble-Pro-X12" before the
            // first "-(", cuts at the last hyphen, if any, to give "StringEnsemble-Pro", then puts a space
            // before each capital and hyphen, yielding "String Ensemble - Pro" once the leading
            // space is trimmed.
            var parts = this.serialCode.Split(new[] { "-(" }, StringSplitOptions.None).ToList();
            var name = parts[0];

            int index = name.LastIndexOf('-');

            return string.Concat(name.Substring(0, index < 0 ? name.Length : index).Select(c => char.IsUpper(c) || (c == '-') ? $" {c}" : c.ToString())).TrimStart(' ');
        }

        private void StartDownload()
        {
            this.downloadCallback(this.serialCode, true);
        }
    }
}
