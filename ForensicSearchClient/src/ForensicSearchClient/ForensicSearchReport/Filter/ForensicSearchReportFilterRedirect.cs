/*
 * Connects a report filter panel to a view model and stores that panel's filter settings as text.
 * The constructor sets up logging, records how many server plugin roles exist, builds the view
 * model and view, and marks the filter modified whenever the view model changes. FilterData turns
 * the view model's current filter into a string and back again, and FilterDataProxy exposes it
 * publicly. Restoring from blank text applies defaults, and missing colour entries are filled in.
 * Failures are tracked or logged rather than thrown.
 */
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Workspace;
using Genetec.Sdk.Workspace.Pages;
using ForensicSearchCommon;
using ForensicSearchCommon.Filters;
using SDKHelper.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace ForensicSearchClient.ForensicSearchReport.Filter
{
    public class ForensicSearchReportFilterRedirect : ReportFilter
    {
        public ForensicSearchReportFilterViewModel ForensicSearchReportFilterViewModel { get; set; }

        /// <summary>
        /// Public pass-through to the protected FilterData, so outside code reads and restores
        /// settings through the same serialize and deserialize paths.
        /// </summary>
        public string FilterDataProxy
        {
            get
            {
                return this.FilterData;
            }
            set
            {
                this.FilterData = value;
            }
        }

        public ForensicSearchReportFilterRedirect(Workspace workspace) : base()
        {
            // All steps share one try, so if any of them throws, the exception is tracked and the
            // object stays partly built, for example without a view model or Content.
            try
            {
                // Logging is set up first so that later steps, including Initialize, can write to
                // Log.
                Log.Init(new SecurityCenterLogger(false));

                List<Guid> serverPluginRoles = SDKHelper.ServerPluginRoleId.GetServerPluginRoles(workspace.Sdk, FSGlobals.ForensicSearchPluginGuid);
                Tracker.Instance.TrackEvent("Start Forensic Search Report", "NoOfServerPlugins", serverPluginRoles.Count);

                this.ForensicSearchReportFilterViewModel = new ForensicSearchReportFilterViewModel();
                // Each property change on the view model marks the filter modified. The handler is
                // attached before the view is built, so changes made through the view are caught.
                this.ForensicSearchReportFilterViewModel.PropertyChanged += (s, e) =>
                {
                    this.OnModified();
                };

                this.Content = new ForensicSearchReportFilterView(this.ForensicSearchReportFilterViewModel, workspace);
                // Marks the filter modified once more, after Content is set.
                this.OnModified();
            }
            catch (Exception ex)
            {
                TrackerFactory.Instance.TrackException(ex, "ForensicSearchReportFilterRedirect Constructor");
            }
        }

        protected override string FilterName
        {
            get { return "Forensic search"; }
        }

        protected override bool IsStateValid
        {
            // Always valid, so no filter state holds the report back.
            get { return true; }
        }

        protected override string FilterData
        {
            get
            {
                try
                {
                    return SerializationHelper.SerializeToString(this.ForensicSearchReportFilterViewModel.ForensicSearchFilter);
                }
                catch (Exception ex)
                {
                    TrackerFactory.Instance.TrackException(ex, "ForensicSearchReportFilterRedirect get FilterData Exception");
                    // If serialization fails, the result is an empty string. The setter below
                    // treats empty text as a request for defaults.
                    return string.Empty;
                }
            }
            set
            {
                try
                {
                    // Blank input keeps the current filter object and only turns on images and the
                    // expanded object-type section.
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        this.ForensicSearchReportFilterViewModel.ForensicSearchFilter.IncludeImages = true;
                        this.ForensicSearchReportFilterViewModel.ForensicSearchFilter.IsObjectTypeExpanded = true;
                        return;
                    }
                    var deserializedFilter = SerializationHelper.DeserializeFromString<ForensicSearchReportFilter>(value);
                    // A null result leaves the current filter unchanged.
                    if (deserializedFilter == null)
                    {
                        return;
                    }

                    // Saved text may lack colour entries. Each missing one gets a new ObjectColor,
                    // so the restored filter always has all three colour objects.
                    if (deserializedFilter.VehicleColor == null)
                    {
                        deserializedFilter.VehicleColor = new ObjectColor();
                    }
                    if (deserializedFilter.UpperBodyColor == null)
                    {
                        deserializedFilter.UpperBodyColor = new ObjectColor();
                    }
                    if (deserializedFilter.LowerBodyColor == null)
                    {
                        deserializedFilter.LowerBodyColor = new ObjectColor();
                    }
                    // The filter is swapped in last, so a failure in any earlier step leaves the
                    // old filter in place.
                    this.ForensicSearchReportFilterViewModel.ForensicSearchFilter = deserializedFilter;

                }
                catch (Exception ex)
                {
                    TrackerFactory.Instance.TrackException(ex, "ForensicSearchReportFilterRedirect set FilterData Exception");
                }
            }
        }

        protected override void Initialize()
        {
            try
            {
                this.ForensicSearchReportFilterViewModel.Initialize();
            }
            catch (Exception ex)
            {
                // Unlike the other catch blocks, this one writes to the log instead of the
                // tracker.
                Log.Error("ForensicSearchReportFilterRedirect Initialize Exception: " + ex.Message);
            }
        }
    }
}
