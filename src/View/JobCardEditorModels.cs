/*
 * Holds the rows and options behind the job card editor window and the JSON payload that the
 * editor stores in WorkOrder_header.notes. Line, sublet, custom-field and checklist rows raise
 * PropertyChanged, because the editor changes them after they are bound. A line's Amount follows
 * the dashboard's rule for a line with no stored amount: max(0, Qty x Rate - Discount), rounded to
 * two places away from zero. The payload keeps its property names as JSON names, which the
 * reminders query reads back (NextServiceDate, NextOdometer, FollowUpStatus, FollowUpSnoozeUntil).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Newtonsoft.Json;

namespace JobCardPlugin.View
{
    /// <summary>
    /// Base for editor rows that bindings watch: Set stores a value and raises PropertyChanged
    /// only when it differs.
    /// </summary>
    public abstract class JobCardEditorBindableRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Raise(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            Raise(propertyName);
        }
    }

    /// <summary>One part, labour or sublet line of the job card.</summary>
    public class JobCardEditorLineRow : JobCardEditorBindableRow
    {
        private long _itemId;
        private string _itemName = string.Empty;
        private decimal _qty;
        private decimal _rate;
        private decimal _discount;
        private decimal _taxPer;
        private bool _isService;
        private bool _isProduction;
        private bool _isCustomerSupplied;
        private string _subletId = string.Empty;

        public long ItemId { get => _itemId; set => Set(ref _itemId, value); }
        public string ItemName { get => _itemName; set => Set(ref _itemName, value); }
        public decimal Qty { get => _qty; set => Set(ref _qty, value); }
        public decimal Rate { get => _rate; set => Set(ref _rate, value); }
        public decimal Discount { get => _discount; set => Set(ref _discount, value); }
        public decimal TaxPer { get => _taxPer; set => Set(ref _taxPer, value); }
        public bool IsService { get => _isService; set => Set(ref _isService, value); }
        public bool IsProduction { get => _isProduction; set => Set(ref _isProduction, value); }
        public bool IsCustomerSupplied { get => _isCustomerSupplied; set => Set(ref _isCustomerSupplied, value); }

        /// <summary>Links the line to the sublet row it bills; empty for ordinary lines.</summary>
        public string SubletId { get => _subletId; set => Set(ref _subletId, value); }

        public decimal Amount => Math.Round(Math.Max(0m, Qty * Rate - Discount), 2, MidpointRounding.AwayFromZero);

        /// <summary>Tells bindings that Amount changed after Qty, Rate or Discount were edited.</summary>
        public void NotifyTotals() => Raise(nameof(Amount));
    }

    /// <summary>Outsourced work sent to a vendor; billable rows are mirrored into lines.</summary>
    public class JobCardEditorSubletRow : JobCardEditorBindableRow
    {
        private long _itemId;
        private string _itemName = string.Empty;
        private string _vendorName = string.Empty;
        private string _description = string.Empty;
        private decimal _cost;
        private decimal _billAmount;
        private bool _billAmountEdited;
        private bool _isBillable;
        private string _subletId = string.Empty;
        private string _receivedDate = string.Empty;

        public long ItemId { get => _itemId; set => Set(ref _itemId, value); }
        public string ItemName { get => _itemName; set => Set(ref _itemName, value); }
        public string VendorName { get => _vendorName; set => Set(ref _vendorName, value); }
        public string Description { get => _description; set => Set(ref _description, value); }
        public decimal Cost { get => _cost; set => Set(ref _cost, value); }
        public decimal BillAmount { get => _billAmount; set => Set(ref _billAmount, value); }

        /// <summary>Set once the user types a bill amount, so later cost edits leave it alone.</summary>
        public bool BillAmountEdited { get => _billAmountEdited; set => Set(ref _billAmountEdited, value); }
        public bool IsBillable { get => _isBillable; set => Set(ref _isBillable, value); }
        public string SubletId { get => _subletId; set => Set(ref _subletId, value); }

        /// <summary>Blank until the work is back; Ready and Delivered wait for it.</summary>
        public string ReceivedDate { get => _receivedDate; set => Set(ref _receivedDate, value); }
    }

    /// <summary>One configured intake field and the value entered for this job.</summary>
    public class JobCardEditorCustomFieldRow : JobCardEditorBindableRow
    {
        private string _value = string.Empty;

        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Type { get; set; } = "text";
        public List<string> Options { get; set; } = new List<string>();
        public string Value { get => _value; set => Set(ref _value, value); }
    }

    /// <summary>One intake checklist item and whether it was received.</summary>
    public class JobCardEditorChecklistRow : JobCardEditorBindableRow
    {
        private bool _isChecked;

        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
    }

    /// <summary>A before or after photo; PendingSave marks one not yet written to disk.</summary>
    public class JobCardPhotoRow
    {
        public string FileName { get; set; } = string.Empty;
        public string Stage { get; set; } = "before";
        public byte[] ImageBytes { get; set; }
        public ImageSource Thumbnail { get; set; }
        public bool PendingSave { get; set; }
        public string StageLabel => string.Equals(Stage, "after", StringComparison.OrdinalIgnoreCase) ? "After" : "Before";
    }

    /// <summary>A catalogue item offered for lines and sublets.</summary>
    public class JobCardCatalogOption
    {
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public decimal Rate { get; set; }
        public bool IsService { get; set; }
        public bool IsSublet { get; set; }
    }

    /// <summary>A customer choice: a ledger head (CustomerId) or a cash customer (CashCustId).</summary>
    public class JobCardCustomerOption
    {
        public long CustomerId { get; set; }
        public long CashCustId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
    }

    /// <summary>An id and name pair for technicians and locations.</summary>
    public class JobCardLookupOption
    {
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>One timed work session of a technician.</summary>
    public class JobCardTimeLogEntry
    {
        public long TechId { get; set; }
        public string TechName { get; set; } = string.Empty;
        public string StartedAt { get; set; } = string.Empty;
        public string EndedAt { get; set; } = string.Empty;
        public decimal DurationMinutes { get; set; }
    }

    /// <summary>One save of the job card: when, by whom, at which stage.</summary>
    public class JobCardHistoryEntry
    {
        public string ChangedAt { get; set; } = string.Empty;
        public string ChangedBy { get; set; } = string.Empty;
        public string Stage { get; set; } = string.Empty;
    }

    /// <summary>Insurance claim details of a job.</summary>
    public class JobCardInsuranceDetails
    {
        public string CompanyName { get; set; } = string.Empty;
        public string PolicyNo { get; set; } = string.Empty;
        public string ClaimNo { get; set; } = string.Empty;
        public string SurveyorName { get; set; } = string.Empty;
        public string SurveyorPhone { get; set; } = string.Empty;
        public decimal ApprovedAmount { get; set; }
        public decimal CustomerExcess { get; set; }
    }

    /// <summary>Everything about a job that has no header column, stored as JSON in notes.</summary>
    public class JobCardEditorPayload
    {
        public string ReportedFault { get; set; } = string.Empty;
        public string NextServiceDate { get; set; } = string.Empty;

        /// <summary>Left out of the JSON when empty, so the reminders query sees no value.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? NextOdometer { get; set; }
        public int WarrantyDays { get; set; }
        public decimal LaborHours { get; set; }
        public bool IsWarrantyRework { get; set; }
        public string WarrantySourceJobNo { get; set; } = string.Empty;
        public Dictionary<string, string> CustomFields { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, bool> Checklist { get; set; } = new Dictionary<string, bool>();
        public List<JobCardEditorSubletRow> Sublets { get; set; } = new List<JobCardEditorSubletRow>();
        public List<JobCardHistoryEntry> History { get; set; } = new List<JobCardHistoryEntry>();
        public string ApprovedAt { get; set; } = string.Empty;
        public string ApprovedBy { get; set; } = string.Empty;
        public string ApprovalMethod { get; set; } = string.Empty;
        public decimal OriginalApprovedTotal { get; set; }
        public string SourceEstimateNo { get; set; } = string.Empty;
        public string IntakeSignatureFile { get; set; } = string.Empty;
        public string IntakeSignerName { get; set; } = string.Empty;
        public string IntakeSignedAt { get; set; } = string.Empty;
        public string DeliverySignatureFile { get; set; } = string.Empty;
        public string DeliverySignerName { get; set; } = string.Empty;
        public string DeliverySignedAt { get; set; } = string.Empty;
        public List<JobCardTimeLogEntry> TimeLogs { get; set; } = new List<JobCardTimeLogEntry>();
        public string FollowUpStatus { get; set; } = string.Empty;
        public string FollowUpSnoozeUntil { get; set; } = string.Empty;
        public JobCardInsuranceDetails Insurance { get; set; }
    }
}
