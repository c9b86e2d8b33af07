/*
 * Builds the editor window for creating or editing one job card. The constructor normalises its
 * arguments and binds five observable collections to the grids and item lists. It then loads
 * masters, builds the config-driven custom field and checklist rows, and takes one of two paths:
 * load an existing job by number, or set up status options and a default service item for a new
 * one. Totals are computed after either path. The remaining fields carry the job's identity,
 * approval, signature, follow-up and timer state for the rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Threading;
using DevExpress.Xpf.Core;
using JobCardPlugin.Data;

namespace JobCardPlugin.View
{
    /// <summary>
    /// Job card editor.
    /// </summary>
    public partial class JobCardEditorWindow : ThemedWindow
    {
        /// <summary>True after the user successfully saved the job to the database.</summary>
        public bool SavedSuccessfully { get; private set; }

        private readonly string _companyDbPath;
        private readonly JobCardConfig _config;
        private readonly long _branchId;
        private string _jobNo;
        private string _orderDate;
        private const int WorkOrderLedgerType = 4;
        /// <summary>
        /// These collections are bound as ItemsSource once in the constructor, so they are cleared
        /// and refilled rather than replaced.
        /// </summary>
        private readonly ObservableCollection<JobCardEditorLineRow> _lines = new ObservableCollection<JobCardEditorLineRow>();
        private readonly ObservableCollection<JobCardEditorSubletRow> _sublets = new ObservableCollection<JobCardEditorSubletRow>();
        private readonly ObservableCollection<JobCardEditorCustomFieldRow> _customFields = new ObservableCollection<JobCardEditorCustomFieldRow>();
        private readonly ObservableCollection<JobCardEditorChecklistRow> _checklist = new ObservableCollection<JobCardEditorChecklistRow>();
        private readonly ObservableCollection<JobCardPhotoRow> _photos = new ObservableCollection<JobCardPhotoRow>();
        private string _salesBillNo = string.Empty;
        private string _expectedUpdatedAt = string.Empty;
        /// <summary>The stage key the job was loaded with; blank for a new job.</summary>
        private string _loadedStatus = string.Empty;
        private List<JobCardHistoryEntry> _history = new List<JobCardHistoryEntry>();
        private string _approvedAt = string.Empty;
        private string _approvedBy = string.Empty;
        private string _approvalMethod = string.Empty;
        private string _sourceEstimateNo = string.Empty;
        private string _intakeSigFile = string.Empty;
        private string _intakeSigner = string.Empty;
        private string _intakeSignedAt = string.Empty;
        private string _deliverySigFile = string.Empty;
        private string _deliverySigner = string.Empty;
        private string _deliverySignedAt = string.Empty;
        private JobCardDashRow _returningMatch;
        private decimal _originalApprovedTotal;
        private List<JobCardTimeLogEntry> _timeLogs = new List<JobCardTimeLogEntry>();
        /// <summary>
        /// Stays null until a timer is created, so the Closed handler stops it with a
        /// null-conditional call.
        /// </summary>
        private DispatcherTimer _workTimer;
        private DateTime? _activeTimerStart;
        private string _followUpStatus = string.Empty;
        private string _followUpSnoozeUntil = string.Empty;

        public JobCardEditorWindow(string companyDbPath, JobCardConfig config, string existingJobNo = null, string existingOrderDate = null, long branchId = 1, string prefillAssetKey = null, string prefillCustomerName = null)
        {
            InitializeComponent();
            // Missing arguments fall back to defaults: a null path becomes empty, a null config
            // becomes the "auto" preset, and a branch id of 0 or less becomes 1.
            _companyDbPath = companyDbPath ?? string.Empty;
            _config = config ?? JobCardConfigService.CreatePreset("auto");
            _branchId = branchId > 0 ? branchId : 1;
            _jobNo = existingJobNo ?? string.Empty;
            // A blank order date becomes today's date in yyyy-MM-dd form, in the invariant culture
            // that the saved ref_dt uses.
            _orderDate = string.IsNullOrWhiteSpace(existingOrderDate) ? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : existingOrderDate;

            GridEditorLines.ItemsSource = _lines;
            GridEditorSublets.ItemsSource = _sublets;
            ItemsCustomFields.ItemsSource = _customFields;
            ItemsChecklist.ItemsSource = _checklist;
            ItemsPhotos.ItemsSource = _photos;
            // The asterisk marks the asset key as required, and the label falls back to "Vehicle
            // Reg No" when the config gives none.
            LblAssetKey.Text = (_config.AssetLabel ?? "Vehicle Reg No") + " *";
            // A configured warranty of zero or less is shown as 90 days; for example, a value of 0
            // displays 90.
            TxtWarrantyDays.Text = (_config.DefaultWarrantyDays > 0 ? _config.DefaultWarrantyDays : 90).ToString();

            // Stops any running work timer so it does not keep ticking after the window is gone.
            Closed += (_, __) =>
            {
                _workTimer?.Stop();
            };

            // Null config lists are replaced with empty ones so the combo boxes always have a
            // source.
            CmbBay.ItemsSource = _config.Bays ?? new List<string>();
            CmbServicePackage.ItemsSource = _config.ServicePackages ?? new List<JobCardServicePackage>();

            LoadMasters();
            // Prefill values apply only to new jobs and are trimmed; when a job number is given
            // they are ignored. They follow LoadMasters, whose default customer selection would
            // otherwise replace the prefilled name.
            if (string.IsNullOrWhiteSpace(_jobNo))
            {
                if (!string.IsNullOrWhiteSpace(prefillAssetKey)) TxtAssetKey.Text = prefillAssetKey.Trim();
                if (!string.IsNullOrWhiteSpace(prefillCustomerName)) CmbCustomer.Text = prefillCustomerName.Trim();
            }
            // Runs before LoadExistingJob, so the custom field and checklist rows already exist
            // when a saved job is loaded.
            InitializeConfigFields();

            if (!string.IsNullOrWhiteSpace(_jobNo))
            {
                TxtHeaderTitle.Text = $"Job Card {_jobNo}";
                LoadExistingJob();
            }
            else
            {
                PopulateStatusOptions(null);
                AttachDefaultServiceItemIfNew();
            }

            UpdateTotalsDisplay();
            // Focus is set on Loaded because a control cannot take keyboard focus before the
            // window is shown.
            Loaded += (s, e) => TxtAssetKey.Focus();
        }

        /// <summary>
        /// The focus call is queued through BeginInvoke so it runs after the tab switch completes.
        /// The null check guards against SelectionChanged firing while InitializeComponent is still
        /// building the controls.
        /// </summary>
        private void EditorTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selections in the tabs' combos bubble up here too; only a tab switch counts.
            if (e.OriginalSource != EditorTabs)
                return;

            // When the user switches back to the first tab, put the cursor back into the
            // asset key field rather than leaving focus wherever it was lost from.
            if (EditorTabs.SelectedIndex == 0 && TxtAssetKey != null && TxtAssetKey.IsEnabled)
                Dispatcher.BeginInvoke(new Action(() => TxtAssetKey.Focus()));
        }

        /// <summary>
        /// Rebuilds one editable row per configured custom field and checklist item. Clearing first
        /// keeps repeated calls from duplicating rows. A null type defaults to "text", null options
        /// become an empty list, values start blank and checklist items start unchecked.
        /// </summary>
        private void InitializeConfigFields()
        {
            _customFields.Clear();
            foreach (var def in _config.CustomFields ?? new List<JobCardCustomField>())
            {
                _customFields.Add(new JobCardEditorCustomFieldRow
                {
                    Key = def.Key,
                    Label = def.Label,
                    Type = def.Type ?? "text",
                    Options = def.Options ?? new List<string>(),
                    Value = string.Empty
                });
            }

            _checklist.Clear();
            foreach (var def in _config.ChecklistItems ?? new List<JobCardChecklistItem>())
            {
                _checklist.Add(new JobCardEditorChecklistRow
                {
                    Key = def.Key,
                    Label = def.Label,
                    IsChecked = false
                });
            }
        }
    }
}
