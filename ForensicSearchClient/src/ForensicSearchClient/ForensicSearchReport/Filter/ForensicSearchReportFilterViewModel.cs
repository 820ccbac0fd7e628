/*
 * View model of the forensic search report's filter panel. It holds the current filter and
 * announces both a replaced filter and every change made inside it, so the report marks its
 * filter modified either way.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ForensicSearchCommon.Filters;

namespace ForensicSearchClient.ForensicSearchReport.Filter
{
    public class ForensicSearchReportFilterViewModel : INotifyPropertyChanged
    {
        private ForensicSearchReportFilter forensicSearchFilter;

        public ForensicSearchReportFilterViewModel()
        {
            ForensicSearchFilter = new ForensicSearchReportFilter();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ForensicSearchReportFilter ForensicSearchFilter
        {
            get => forensicSearchFilter;
            set
            {
                if (forensicSearchFilter != null)
                {
                    forensicSearchFilter.PropertyChanged -= OnFilterPropertyChanged;
                }

                forensicSearchFilter = value;
                if (forensicSearchFilter != null)
                {
                    forensicSearchFilter.PropertyChanged += OnFilterPropertyChanged;
                }

                OnPropertyChanged();
            }
        }

        /// <summary>Called once the report has set up its filter panel: the view reads the current filter again.</summary>
        public void Initialize()
        {
            OnPropertyChanged(nameof(ForensicSearchFilter));
        }

        private void OnFilterPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(ForensicSearchFilter));
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
