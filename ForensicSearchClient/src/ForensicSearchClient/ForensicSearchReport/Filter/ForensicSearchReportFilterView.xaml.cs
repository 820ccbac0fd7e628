/*
 * The forensic search report's filter panel, bound to its view model.
 */
using System.Windows.Controls;
using Genetec.Sdk.Workspace;

namespace ForensicSearchClient.ForensicSearchReport.Filter
{
    public partial class ForensicSearchReportFilterView : UserControl
    {
        public ForensicSearchReportFilterView(ForensicSearchReportFilterViewModel viewModel, Workspace workspace)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
