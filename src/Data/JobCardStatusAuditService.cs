/*
 * Writes each job card status change as a row in the shared Audit_Trial table, with a short
 * from>to note and a JSON payload of keys, labels, reason and user. It reads those rows back,
 * oldest first, for one job or for a whole branch within an optional date range. ParseAuditRows
 * turns raw rows into entries, preferring the JSON payload and falling back to the short note when
 * the payload is missing or unreadable. EvaluateStageSla grades one job's time in its current
 * stage against that stage's hour target. ComputeStageAnalytics takes the job list, the loaded
 * entries and the stage configuration, and replays each job's history to build per-stage
 * durations, reach counts, breaches, rework and cancellations, plus summary figures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using Newtonsoft.Json;

namespace JobCardPlugin.Data
{
    /// <summary>
    /// Stores a JSON payload (reason, display labels) in Audit_Trial.auditTrail.
    /// Filter lists/reports on: Module_type=1, Operation=2, ref_type='JobCardStatus', ref_no=JobNo.
    /// </summary>
    public static class JobCardStatusAuditService
    {
        /// <summary>
        /// These three values are written on every row and are also the filter in both load
        /// queries. Rows written under a different value are not returned by either load.
        /// </summary>
        public const int WorkOrderModuleType = 1;
        public const int UpdateAuditOperation = 2;
        public const string JobCardStatusRefType = "JobCardStatus";

        /// <summary>
        /// Builds the short_note column as from&gt;to, using NEW for a blank from key and UNKNOWN
        /// for a blank to key, and cuts the result to 120 characters. For example, a blank key and
        /// "InProgress" give "NEW&gt;InProgress". ParseAuditRows splits this note on '&gt;' when
        /// there is no payload, and it uses only the first two parts.
        /// </summary>
        public static string BuildShortNote(string fromKey, string toKey)
        {
            string from = string.IsNullOrWhiteSpace(fromKey) ? "NEW" : fromKey.Trim();
            string to = string.IsNullOrWhiteSpace(toKey) ? "UNKNOWN" : toKey.Trim();
            string note = from + ">" + to;
            return note.Length > 120 ? note.Substring(0, 120) : note;
        }

        /// <summary>
        /// Turns line breaks into spaces, trims, and caps the result at 300 characters so the
        /// reason stays on one line. Null or whitespace input returns an empty string, not null.
        /// </summary>
        public static string SanitizeReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return string.Empty;
            string t = reason.Replace("\r", " ").Replace("\n", " ").Trim();
            return t.Length > 300 ? t.Substring(0, 300) : t;
        }

        /// <summary>
        /// Labels fall back to their keys when not given, so readers always get some display text.
        /// A blank user name is stored as System.
        /// </summary>
        public static string SerializePayload(string fromKey, string toKey, string fromLabel, string toLabel, string reason, string userName)
        {
            JobCardStatusAuditPayload p = new JobCardStatusAuditPayload
            {
                FromKey = fromKey ?? string.Empty,
                ToKey = toKey ?? string.Empty,
                FromLabel = fromLabel ?? fromKey ?? string.Empty,
                ToLabel = toLabel ?? toKey ?? string.Empty,
                Reason = SanitizeReason(reason),
                User = string.IsNullOrWhiteSpace(userName) ? "System" : userName.Trim()
            };
            return JsonConvert.SerializeObject(p);
        }

        /// <summary>
        /// Inserts one audit row per status change. Nothing is written, and no error is raised,
        /// when the connection or job number is missing or the new key is blank. A blank from key
        /// is allowed and is recorded as NEW in the short note. The timestamp defaults to local
        /// now.
        /// </summary>
        public static void RecordTransition(
            IDbConnection conn,
            long branchId,
            string jobNo,
            DateTime orderDate,
            string fromKey,
            string toKey,
            string fromLabel,
            string toLabel,
            string reason,
            long userId,
            string userName,
            DateTime? timestamp = null)
        {
            if (conn == null || string.IsNullOrWhiteSpace(jobNo) || string.IsNullOrWhiteSpace(toKey))
                return;

            DateTime ts = timestamp ?? DateTime.Now;
            const string sql = @"INSERT INTO Audit_Trial (Module_type, Branch_Id, ref_no, ref_date, ref_type, Operation, modifiedOn, modifiedBy, short_note, auditTrail) VALUES (@ModuleType, @BranchId, @RefNo, @RefDate, @RefType, @Operation, @ModifiedOn, @ModifiedBy, @ShortNote, @AuditTrail);";

            // Dates are sent as invariant-culture text in yyyy-MM-dd and yyyy-MM-dd HH:mm:ss form,
            // whatever the machine's culture. A user id of zero or below is recorded as 1.
            conn.Execute(
                sql,
                new
                {
                    ModuleType = WorkOrderModuleType,
                    BranchId = branchId,
                    RefNo = jobNo.Trim(),
                    RefDate = orderDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    RefType = JobCardStatusRefType,
                    Operation = UpdateAuditOperation,
                    ModifiedOn = ts.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    ModifiedBy = userId > 0 ? userId : 1L,
                    ShortNote = BuildShortNote(fromKey, toKey),
                    AuditTrail = SerializePayload(fromKey, toKey, fromLabel, toLabel, reason, userName)
                });
        }

        /// <summary>
        /// Returns the job's status changes in this branch, ordered by modifiedOn. A null
        /// connection or blank job number returns an empty list without querying. The job number is
        /// trimmed, matching how RecordTransition stores it.
        /// </summary>
        public static List<JobCardStatusAuditEntry> LoadJobHistory(IDbConnection conn, long branchId, string jobNo)
        {
            if (conn == null || string.IsNullOrWhiteSpace(jobNo))
                return new List<JobCardStatusAuditEntry>();

            const string sql = @"SELECT ref_no, ref_date, modifiedOn, short_note, auditTrail FROM Audit_Trial WHERE Module_type = @ModuleType AND Branch_Id = @BranchId AND ref_type = @RefType AND ref_no = @RefNo ORDER BY modifiedOn ASC;";

            List<dynamic> rows = conn.Query<dynamic>(
                sql,
                new
                {
                    ModuleType = WorkOrderModuleType,
                    BranchId = branchId,
                    RefType = JobCardStatusRefType,
                    RefNo = jobNo.Trim()
                }).ToList();

            return ParseAuditRows(rows);
        }

        /// <summary>
        /// Returns every job status change for the branch, optionally bounded by whole days. The
        /// from date starts at 00:00:00 and the to date ends at 23:59:59, so passing the same date
        /// for both covers that one day.
        /// </summary>
        public static List<JobCardStatusAuditEntry> LoadBranchHistory(
            IDbConnection conn,
            long branchId,
            DateTime? fromDate = null,
            DateTime? toDate = null)
        {
            if (conn == null)
                return new List<JobCardStatusAuditEntry>();

            // Date conditions are appended only when their bounds are given. Unused bound
            // parameters are still sent as null but are never referenced by the query.
            string sql = @"SELECT ref_no, ref_date, modifiedOn, short_note, auditTrail FROM Audit_Trial WHERE Module_type = @ModuleType AND Branch_Id = @BranchId AND ref_type = @RefType";
            if (fromDate.HasValue) sql += " AND modifiedOn >= @FromDt";
            if (toDate.HasValue) sql += " AND modifiedOn <= @ToDt";
            sql += " ORDER BY modifiedOn ASC;";

            List<dynamic> rows = conn.Query<dynamic>(
                sql,
                new
                {
                    ModuleType = WorkOrderModuleType,
                    BranchId = branchId,
                    RefType = JobCardStatusRefType,
                    FromDt = fromDate.HasValue
                        ? fromDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " 00:00:00"
                        : null,
                    ToDt = toDate.HasValue
                        ? toDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " 23:59:59"
                        : null
                }).ToList();

            return ParseAuditRows(rows);
        }

        /// <summary>
        /// Keys come from the JSON payload when it parses, and otherwise from the short note. For
        /// example, a note of NEW&gt;Done with no payload yields from NEW and to Done. A payload
        /// that fails to parse is treated as absent, so one bad row does not stop the whole load.
        /// </summary>
        private static List<JobCardStatusAuditEntry> ParseAuditRows(IEnumerable<dynamic> rows)
        {
            var list = new List<JobCardStatusAuditEntry>();
            foreach (dynamic row in rows)
            {
                string json = Convert.ToString(row.auditTrail) ?? string.Empty;
                JobCardStatusAuditPayload payload = null;
                if (!string.IsNullOrWhiteSpace(json))
                {
                    try { payload = JsonConvert.DeserializeObject<JobCardStatusAuditPayload>(json); }
                    catch { payload = null; }
                }

                string note = Convert.ToString(row.short_note) ?? string.Empty;
                string[] parts = note.Split('>');
                // payload?.FromKey is null only when there is no payload, since SerializePayload
                // never stores null keys. A stored empty key is kept as empty and does not fall
                // back to the note.
                string fromKey = payload?.FromKey ?? (parts.Length > 0 ? parts[0] : string.Empty);
                string toKey = payload?.ToKey ?? (parts.Length > 1 ? parts[1] : string.Empty);

                DateTime changedAt;
                // An empty or unparseable timestamp leaves ChangedAt at DateTime.MinValue. Such
                // entries then sort first when ComputeStageAnalytics orders a job's history by
                // time. RecordTransition writes it in the invariant culture, so it is read back in that
                // culture too.
                DateTime.TryParse(Convert.ToString(row.modifiedOn) ?? string.Empty, CultureInfo.InvariantCulture, DateTimeStyles.None, out changedAt);

                // Blank payload labels fall back to the resolved keys. Reason and user are empty
                // when the row had no usable payload.
                list.Add(new JobCardStatusAuditEntry
                {
                    JobNo = Convert.ToString(row.ref_no) ?? string.Empty,
                    OrderDate = Convert.ToString(row.ref_date) ?? string.Empty,
                    FromKey = fromKey,
                    ToKey = toKey,
                    FromLabel = string.IsNullOrWhiteSpace(payload?.FromLabel) ? fromKey : payload.FromLabel,
                    ToLabel = string.IsNullOrWhiteSpace(payload?.ToLabel) ? toKey : payload.ToLabel,
                    Reason = payload?.Reason ?? string.Empty,
                    ChangedBy = payload?.User ?? string.Empty,
                    ChangedAt = changedAt
                });
            }
            return list;
        }

        /// <summary>
        /// Evaluates how long a job has been in its current stage vs. configured SLA.
        /// Only non-terminal stages with a positive SlaHours value produce a warning or breach.
        /// </summary>
        public static JobCardSlaStatus EvaluateStageSla(JobCardWorkflowStage stage, DateTime stageEnteredAt, DateTime now)
        {
            // Returns a freshly constructed JobCardSlaStatus with nothing set in three cases: a
            // missing stage, a stage without a positive target, or a stage whose role
            // JobCardFieldMap.IsTerminalRole accepts.
            if (stage == null || !stage.SlaHours.HasValue || stage.SlaHours.Value <= 0
                || JobCardFieldMap.IsTerminalRole(stage.SystemRole))
            {
                return new JobCardSlaStatus();
            }

            // A stage entry time later than now counts as zero hours rather than a negative value.
            double hoursInStage = Math.Max(0d, (now - stageEnteredAt).TotalHours);
            int slaHours = stage.SlaHours.Value;
            // The warning percent must lie strictly between 0 and 100, otherwise 80 is used. With
            // a 10-hour target and the default, warnings begin at 8 hours.
            int warnPct = stage.WarnAtPercent > 0 && stage.WarnAtPercent < 100
                ? stage.WarnAtPercent
                : 80;
            double warningThreshold = slaHours * (warnPct / 100.0);

            // Breach is checked before warning, so reaching the target exactly counts as breached.
            // From 24 hours on, the badge shows whole days rounded down; below that, hours rounded
            // up. For example, 50 hours gives "Stuck 2d" and 5.2 hours gives "Stuck 6h".
            if (hoursInStage >= slaHours)
            {
                return new JobCardSlaStatus
                {
                    HoursInStage = Math.Round(hoursInStage, 1),
                    SlaHours = slaHours,
                    Level = "breached",
                    BadgeText = hoursInStage >= 24.0
                        ? string.Format("Stuck {0}d", Math.Floor(hoursInStage / 24.0))
                        : string.Format("Stuck {0}h", Math.Ceiling(hoursInStage))
                };
            }

            // Covers the band between the warning threshold and the target. For example, 8.6 of 10
            // hours shows "9h / 10h"; Math.Round sends halves to even, so 8.5 shows 8h.
            if (hoursInStage >= warningThreshold)
            {
                return new JobCardSlaStatus
                {
                    HoursInStage = Math.Round(hoursInStage, 1),
                    SlaHours = slaHours,
                    Level = "warning",
                    BadgeText = string.Format("{0}h / {1}h", Math.Round(hoursInStage, 0), slaHours)
                };
            }

            // Below the threshold, the hours are still reported, with level none.
            return new JobCardSlaStatus
            {
                HoursInStage = Math.Round(hoursInStage, 1),
                SlaHours = slaHours,
                Level = "none"
            };
        }

        /// <summary>
        /// Entries are matched to jobs by job number ignoring case, so entries for jobs not in the
        /// list are ignored. Each job's time is split into stages: from creation to its first
        /// change, between consecutive changes, and from the last change to now while the job's
        /// role is not terminal.
        /// </summary>
        public static JobCardStageAnalyticsResult ComputeStageAnalytics(
            IEnumerable<JobCardAnalyticsJobInput> jobs,
            IEnumerable<JobCardStatusAuditEntry> auditEntries,
            IReadOnlyList<JobCardWorkflowStage> stages,
            DateTime now)
        {
            var jobList = (jobs ?? Enumerable.Empty<JobCardAnalyticsJobInput>()).ToList();
            var allEntries = (auditEntries ?? Enumerable.Empty<JobCardStatusAuditEntry>()).ToList();
            // Sorting by Order fixes the row order of the report and also decides which moves
            // count as rework.
            var stageList = (stages ?? Enumerable.Empty<JobCardWorkflowStage>()).OrderBy(s => s.Order).ToList();

            var result = new JobCardStageAnalyticsResult { TotalJobs = jobList.Count };
            // With no jobs, the result is returned with only TotalJobs set.
            if (jobList.Count == 0)
                return result;

            // Stage keys are trimmed and compared ignoring case. Two stages whose keys differ only
            // by case or surrounding spaces make ToDictionary throw.
            var stageLookup = stageList
                .Where(s => !string.IsNullOrWhiteSpace(s.Key))
                .ToDictionary(s => s.Key.Trim(), s => s, StringComparer.OrdinalIgnoreCase);

            // Each job's entries are sorted by ChangedAt. OrderBy is stable, so entries with equal
            // times keep their load order.
            var jobHistoryLookup = allEntries
                .GroupBy(a => a.JobNo, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(x => x.ChangedAt).ToList(),
                    StringComparer.OrdinalIgnoreCase);

            // These per-stage accumulators are keyed by bucket key, and any status outside the
            // stage list goes to Other. reachedByStage holds distinct job numbers, so a job that
            // returns to a stage is counted there only once.
            var durationsByStage = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
            var reachedByStage = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var reworkByStage = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var cancelledByStage = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var breachByStage = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var intakeToReadyHours = new List<double>();
            var intakeToDeliveredHours = new List<double>();
            // Only delivered jobs that have both a due date and a finish time count toward the
            // on-time percent.
            int dueDateEligible = 0;
            int onTimeCount = 0;

            foreach (JobCardAnalyticsJobInput job in jobList)
            {
                string currentRole = JobCardFieldMap.ResolveSystemRole(job.CurrentStatus, stageList);

                if (string.Equals(currentRole, "Delivered", StringComparison.OrdinalIgnoreCase))
                {
                    result.DeliveredJobs++;

                    if (job.DueDate.HasValue && job.FinishedAt.HasValue)
                    {
                        dueDateEligible++;
                        // The comparison is by calendar date, so finishing at any time on the due
                        // day counts as on time.
                        if (job.FinishedAt.Value.Date <= job.DueDate.Value.Date) onTimeCount++;
                    }

                    // A finish time earlier than creation is left out of the intake-to-delivered
                    // average instead of adding a negative value.
                    if (job.FinishedAt.HasValue && job.FinishedAt.Value >= job.CreatedAt)
                        intakeToDeliveredHours.Add((job.FinishedAt.Value - job.CreatedAt).TotalHours);
                }
                else if (string.Equals(currentRole, "Cancelled", StringComparison.OrdinalIgnoreCase))
                {
                    result.CancelledJobs++;
                }

                List<JobCardStatusAuditEntry> history;
                jobHistoryLookup.TryGetValue(job.JobNo, out history);
                history = history ?? new List<JobCardStatusAuditEntry>();

                // A job with no history is treated as having sat in its current status since
                // creation.
                if (history.Count == 0)
                {
                    string key = ResolveAnalyticsBucketKey(job.CurrentStatus, stageLookup);
                    TrackReached(reachedByStage, key, job.JobNo);
                    if (!JobCardFieldMap.IsTerminalRole(currentRole))
                    {
                        double elapsed = Math.Max(0d, (now - job.CreatedAt).TotalHours);
                        AddDuration(durationsByStage, key, elapsed);
                        JobCardWorkflowStage stage;
                        // Only strictly more than the target hours counts as a breach here. A
                        // stage without a target never counts.
                        if (stageLookup.TryGetValue(key, out stage) && stage.SlaHours.HasValue && elapsed > stage.SlaHours.Value)
                        {
                            int prev;
                            breachByStage[key] = (breachByStage.TryGetValue(key, out prev) ? prev : 0) + 1;
                        }
                    }
                    continue;
                }

                // stageStart holds when the job entered the stage it is about to leave. It starts
                // at creation and moves to each change time in turn.
                DateTime stageStart = job.CreatedAt;

                foreach (JobCardStatusAuditEntry entry in history)
                {
                    // A move out of NEW or a blank key has no stage to charge time to, so it only
                    // marks the stage reached. For example, created at 08:00, moved NEW>A at 09:00
                    // and A>B at 13:00: A gets 4 hours, and the hour before 09:00 goes nowhere.
                    if (!string.IsNullOrWhiteSpace(entry.FromKey) && !string.Equals(entry.FromKey, "NEW", StringComparison.OrdinalIgnoreCase))
                    {
                        string fromKey = ResolveAnalyticsBucketKey(entry.FromKey, stageLookup);
                        TrackReached(reachedByStage, fromKey, job.JobNo);

                        double duration = Math.Max(0d, (entry.ChangedAt - stageStart).TotalHours);
                        AddDuration(durationsByStage, fromKey, duration);

                        JobCardWorkflowStage fromStage;
                        if (stageLookup.TryGetValue(fromKey, out fromStage) && fromStage.SlaHours.HasValue && duration > fromStage.SlaHours.Value)
                        {
                            int prev;
                            breachByStage[fromKey] = (breachByStage.TryGetValue(fromKey, out prev) ? prev : 0) + 1;
                        }
                    }

                    // The stage moved into is marked reached even if the job later leaves it,
                    // including Other when the key is not configured.
                    string toKey = ResolveAnalyticsBucketKey(entry.ToKey, stageLookup);
                    TrackReached(reachedByStage, toKey, job.JobNo);

                    JobCardWorkflowStage fStage, tStage;
                    // A move to a stage with a lower Order counts as rework and is credited to the
                    // stage moved back to. Moves into a Cancelled-role stage are excluded, and
                    // keys outside the stage list never count. For example, moving from order 3 to
                    // order 1 adds one rework to the order-1 stage.
                    if (stageLookup.TryGetValue(entry.FromKey ?? "", out fStage) &&
                        stageLookup.TryGetValue(entry.ToKey ?? "", out tStage) &&
                        !string.Equals(tStage.SystemRole, "Cancelled", StringComparison.OrdinalIgnoreCase) &&
                        tStage.Order < fStage.Order)
                    {
                        result.ReworkMoves++;
                        int prev;
                        reworkByStage[toKey] = (reworkByStage.TryGetValue(toKey, out prev) ? prev : 0) + 1;
                    }

                    // A cancellation is charged to the stage the job was in just before it, or to
                    // Other when that key is not a configured stage.
                    if (string.Equals(JobCardFieldMap.ResolveSystemRole(entry.ToKey, stageList), "Cancelled", StringComparison.OrdinalIgnoreCase))
                    {
                        string cancelledAtKey = ResolveAnalyticsBucketKey(entry.FromKey, stageLookup);
                        int prev;
                        cancelledByStage[cancelledAtKey] = (cancelledByStage.TryGetValue(cancelledAtKey, out prev) ? prev : 0) + 1;
                    }

                    // Every move into a Ready-role stage adds a sample, so a job that becomes
                    // ready twice contributes twice to the average.
                    if (string.Equals(JobCardFieldMap.ResolveSystemRole(entry.ToKey, stageList), "Ready", StringComparison.OrdinalIgnoreCase) && entry.ChangedAt >= job.CreatedAt)
                    {
                        intakeToReadyHours.Add((entry.ChangedAt - job.CreatedAt).TotalHours);
                    }

                    stageStart = entry.ChangedAt;
                }

                // Time since the last change counts toward the current stage only while
                // IsTerminalRole rejects the current role. The breach test here matches the one
                // used for completed stages.
                if (!JobCardFieldMap.IsTerminalRole(currentRole))
                {
                    string key = ResolveAnalyticsBucketKey(job.CurrentStatus, stageLookup);
                    double elapsed = Math.Max(0d, (now - stageStart).TotalHours);
                    AddDuration(durationsByStage, key, elapsed);

                    JobCardWorkflowStage stage;
                    if (stageLookup.TryGetValue(key, out stage) && stage.SlaHours.HasValue && elapsed > stage.SlaHours.Value)
                    {
                        int prev;
                        breachByStage[key] = (breachByStage.TryGetValue(key, out prev) ? prev : 0) + 1;
                    }
                }
            }

            // Averages and the percent are rounded to one decimal and are zero when there are no
            // samples. For example, 7 on time out of 9 eligible gives 77.8.
            result.AvgIntakeToReadyHours = intakeToReadyHours.Count > 0
                ? Math.Round(intakeToReadyHours.Average(), 1) : 0d;
            result.AvgIntakeToDeliveredHours = intakeToDeliveredHours.Count > 0
                ? Math.Round(intakeToDeliveredHours.Average(), 1) : 0d;
            result.OnTimeDeliveryPercent = dueDateEligible > 0
                ? Math.Round((onTimeCount * 100d) / dueDateEligible, 1) : 0d;

            var metrics = new List<JobCardStageMetricRow>();
            // There is one row per configured stage, in Order, including stages that no job
            // reached.
            foreach (JobCardWorkflowStage stage in stageList)
            {
                metrics.Add(BuildMetricRow(stage.Key, stage.Label, stage.Color, jobList, durationsByStage,
                    reachedByStage, breachByStage, reworkByStage, cancelledByStage));
            }

            // The Other row is added only when some job's time or reach fell outside the stage
            // list.
            if (durationsByStage.ContainsKey("Other") || reachedByStage.ContainsKey("Other"))
            {
                metrics.Add(BuildMetricRow("Other", "Other / Legacy", "secondary", jobList, durationsByStage,
                    reachedByStage, breachByStage, reworkByStage, cancelledByStage));
            }

            result.Stages = metrics;

            // The bottleneck is the row with the highest average hours. Rows keyed Delivered or
            // Cancelled and rows with no time are skipped. Ties go to the earlier row, and when no
            // row qualifies the bottleneck fields are left unset.
            var bottleneck = metrics
                .Where(m => !string.Equals(m.StageKey, "Delivered", StringComparison.OrdinalIgnoreCase)
                         && !string.Equals(m.StageKey, "Cancelled", StringComparison.OrdinalIgnoreCase)
                         && m.AvgHours > 0d)
                .OrderByDescending(m => m.AvgHours)
                .FirstOrDefault();

            if (bottleneck != null)
            {
                result.BottleneckStageLabel = bottleneck.StageLabel;
                result.BottleneckAvgHours = bottleneck.AvgHours;
            }

            return result;
        }

        /// <summary>
        /// Returns the trimmed key when it names a configured stage, and Other otherwise. The
        /// lookup ignores case, but the returned key keeps the caller's casing; the accumulators
        /// also ignore case.
        /// </summary>
        private static string ResolveAnalyticsBucketKey(string key, Dictionary<string, JobCardWorkflowStage> stageLookup)
        {
            if (!string.IsNullOrWhiteSpace(key) && stageLookup.ContainsKey(key.Trim()))
                return key.Trim();
            return "Other";
        }

        /// <summary>
        /// Adds the job to the key's set, creating the set on first use. The set ignores case, so
        /// job numbers differing only by case count once.
        /// </summary>
        private static void TrackReached(Dictionary<string, HashSet<string>> map, string key, string jobNo)
        {
            HashSet<string> set;
            if (!map.TryGetValue(key, out set))
            {
                set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                map[key] = set;
            }
            set.Add(jobNo);
        }

        /// <summary>
        /// Appends one duration sample under the key, creating the list on first use.
        /// </summary>
        private static void AddDuration(Dictionary<string, List<double>> map, string key, double hours)
        {
            List<double> list;
            if (!map.TryGetValue(key, out list))
            {
                list = new List<double>();
                map[key] = list;
            }
            list.Add(hours);
        }

        /// <summary>
        /// Builds one report row from the accumulators. A key missing from any of them gives zero
        /// counts and zero hours.
        /// </summary>
        private static JobCardStageMetricRow BuildMetricRow(
            string key,
            string label,
            string color,
            List<JobCardAnalyticsJobInput> jobs,
            Dictionary<string, List<double>> durations,
            Dictionary<string, HashSet<string>> reached,
            Dictionary<string, int> breaches,
            Dictionary<string, int> reworks,
            Dictionary<string, int> cancelled)
        {
            List<double> durList;
            durations.TryGetValue(key, out durList);

            double avg = durList != null && durList.Count > 0
                ? Math.Round(durList.Average(), 1) : 0d;

            double median = 0d;
            if (durList != null && durList.Count > 0)
            {
                // The median is the middle sample, or the mean of the two middle samples when the
                // count is even. For example, 2, 4, 9, 10 gives 6.5.
                var sorted = durList.OrderBy(x => x).ToList();
                int mid = sorted.Count / 2;
                median = sorted.Count % 2 == 0
                    ? Math.Round((sorted[mid - 1] + sorted[mid]) / 2d, 1)
                    : Math.Round(sorted[mid], 1);
            }

            HashSet<string> reachedSet;
            reached.TryGetValue(key, out reachedSet);

            int breachCount, reworkCount, cancelCount;
            // CurrentlyInStage compares each job's raw current status with the key, ignoring case
            // and without trimming.
            return new JobCardStageMetricRow
            {
                StageKey = key,
                StageLabel = label,
                Color = color,
                JobsReached = reachedSet != null ? reachedSet.Count : 0,
                CurrentlyInStage = jobs.Count(j => string.Equals(j.CurrentStatus, key, StringComparison.OrdinalIgnoreCase)),
                AvgHours = avg,
                MedianHours = median,
                SlaBreachCount = breaches.TryGetValue(key, out breachCount) ? breachCount : 0,
                ReworkBackCount = reworks.TryGetValue(key, out reworkCount) ? reworkCount : 0,
                CancelledAtStageCount = cancelled.TryGetValue(key, out cancelCount) ? cancelCount : 0
            };
        }
    }
}
