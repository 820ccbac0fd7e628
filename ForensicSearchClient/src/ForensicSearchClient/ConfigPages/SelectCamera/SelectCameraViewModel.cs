/*
 * Holds the dialog's bindable state: SearchInputText, which starts as the placeholder "Search"
 * that the dialog treats as empty, and a toggle flag.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ForensicSearchClient.Properties;

namespace ForensicSearchClient.ConfigPages.SelectCamera
{
    public class SelectCameraViewModel : INotifyPropertyChanged
    {
        private bool onOffToggleBtnValue;
        private string searchInputText = "Search";

        #region NotifyPropertyChanged Methods

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged.
        /// </summary>
        public bool OnOffToggleBtnValue
        {
            get => onOffToggleBtnValue;
            set
            {
                onOffToggleBtnValue = value;
                OnPropertyChanged("OnOffToggleBtnValue");
            }
        }

        public string SearchInputText
        {
            get => searchInputText;
            set => SetProperty(ref searchInputText, value);
        }
        #endregion

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compares with object.Equals and raises PropertyChanged only when the value changes;
        /// returns whether it changed.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T newValue, [CallerMemberName] string propertyName = null)
        {
            if (!Equals(field, newValue))
            {
                field = newValue;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                return true;
            }
            return false;
        }

    }
}
