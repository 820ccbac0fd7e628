/*
 * The forensic search report's filter settings, saved with the report as XML: whether result
 * images are included, whether the object-type section is open, and one colour per vehicle, upper
 * body and lower body. Each change is announced, so the report can mark its filter modified.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ForensicSearchCommon.Filters
{
    public class ForensicSearchReportFilter : INotifyPropertyChanged
    {
        private bool includeImages;
        private bool isObjectTypeExpanded;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IncludeImages
        {
            get => includeImages;
            set { includeImages = value; OnPropertyChanged(); }
        }

        public bool IsObjectTypeExpanded
        {
            get => isObjectTypeExpanded;
            set { isObjectTypeExpanded = value; OnPropertyChanged(); }
        }

        public ObjectColor VehicleColor { get; set; } = new ObjectColor();

        public ObjectColor UpperBodyColor { get; set; } = new ObjectColor();

        public ObjectColor LowerBodyColor { get; set; } = new ObjectColor();

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>A colour searched for on one part of an object; a new one searches for any colour.</summary>
    public class ObjectColor
    {
    }
}
