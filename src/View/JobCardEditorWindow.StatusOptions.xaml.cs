/*
 * Builds the status choices from the enabled workflow stages and picks the selection, so that a
 * stored status missing from those stages still appears as a choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Xpf.Core;
using JobCardPlugin.Data;

namespace JobCardPlugin.View;

public partial class JobCardEditorWindow : ThemedWindow
{
    private void PopulateStatusOptions(string selectedStatus)
    {
        var stageOptions = (_config?.WorkflowStages ?? new List<JobCardWorkflowStage>())
            .Where(s => s != null && s.Enabled)
            .OrderBy(s => s.Order)
            .ToList();

        // The match trims and ignores case, so " intake " counts as present and adds nothing.
        if (!string.IsNullOrWhiteSpace(selectedStatus)
            && !stageOptions.Any(s => string.Equals(s.Key, selectedStatus.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            // Resolution gets the unfiltered stage list, so a disabled stage can be returned here.
            var resolved = JobCardFieldMap.ResolveStage(selectedStatus, _config?.WorkflowStages)
                ?? new JobCardWorkflowStage
                {
                    Key = selectedStatus.Trim(),
                    Label = selectedStatus.Trim(),
                    SystemRole = "Active",
                    Enabled = true
                };
            // This is added after sorting, so it always sits last whatever its Order.
            stageOptions.Add(resolved);
        }

        CmbStatus.ItemsSource = stageOptions;

        // The option whose Key matches the input as above is selected by its own Key; otherwise
        // the trimmed input is selected even if the resolved stage has a different Key.
        var selectedKey = !string.IsNullOrWhiteSpace(selectedStatus)
            ? stageOptions.FirstOrDefault(s => string.Equals(s.Key, selectedStatus.Trim(), StringComparison.OrdinalIgnoreCase))?.Key ?? selectedStatus.Trim()
            : (stageOptions.FirstOrDefault(s => string.Equals(s.SystemRole, "Initial", StringComparison.OrdinalIgnoreCase))?.Key
                ?? "Intake");

        CmbStatus.SelectedValue = selectedKey;
    }
}
