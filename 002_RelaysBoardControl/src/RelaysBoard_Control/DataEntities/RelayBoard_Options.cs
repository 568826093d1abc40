/*
 * Holds the relay board's connection and window options. Only WndTopMost raises PropertyChanged,
 * so only its changes reach bound views.
 */
using System.ComponentModel;

namespace RelaysBoard_Control.DataEntities
{
    public class RelayBoard_Options : INotifyPropertyChanged
    {
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion Events

        public bool COMmodeEnabled { set; get; }

        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string COMport { get; set; } = string.Empty;

        private bool _wndTopMost;
        public bool WndTopMost
        {
            get { return _wndTopMost; }
            set
            {
                // Notifies only on a real change, so assigning the current value again raises
                // nothing.
                if (_wndTopMost != value)
                {
                    _wndTopMost = value;
                    OnPropertyChanged("WndTopMost");
                }
            }
        }

    }
}
