/*
 * Code-behind for the RTSP log-level view. Its XAML bindings resolve against the DataContext that
 * RtspServerConfigPage sets to itself.
 */
using System.Windows.Controls;

namespace EllaRel.ConfigPageRtsp
{
    /// <summary>
    /// Config page view for the Body Worn RTSP Server plugin.
    /// </summary>
    public partial class RtspServerConfigPageView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RtspServerConfigPageView"/> class.
        /// </summary>
        public RtspServerConfigPageView()
        {
            this.InitializeComponent();
        }
    }
}
