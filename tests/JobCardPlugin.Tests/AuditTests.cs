/*
 * Tests of JobCardStatusAuditService on a company database: recording stage changes in
 * Audit_Trial and reading them back for a job or a branch.
 */
using System;
using System.Globalization;
using System.Linq;
using Dapper;
using JobCardPlugin.Data;
using Xunit;

namespace JobCardPlugin.Tests
{
    /// <summary>
    /// Checks JobCardStatusAuditService against a fresh database from TestDb: RecordTransition
    /// writes one Audit_Trial row per stage change, and LoadJobHistory and LoadBranchHistory read
    /// those rows back. The cases cover how input is cleaned before storing, which calls write
    /// nothing, how a branch read is bounded by branch and by whole days whatever the current
    /// culture, and how rows without a readable payload are rebuilt from their short_note.
    /// </summary>
    public class AuditTests
    {
        private static readonly DateTime OrderDate = new DateTime(2026, 3, 1);

        [Fact]
        public void RecordedTransitionsLoadBackAsTheJobsHistory()
        {
            using var conn = TestDb.Open(TestDb.Create());
            // The job number and user name are padded and the reason holds a line break, so the
            // reads below show what is trimmed and replaced before storing.
            JobCardStatusAuditService.RecordTransition(conn, 1, " JC-26-0001 ", OrderDate, "", "Intake", null, "Received",
                "Customer\r\nwaiting", 7, " alice ", new DateTime(2026, 3, 1, 8, 0, 0));
            // A zero user id with an empty name, and a missing target label, test the fallbacks:
            // the name becomes System, the label falls back to the key, and modifiedBy is stored
            // as 1.
            JobCardStatusAuditService.RecordTransition(conn, 1, "JC-26-0001", OrderDate, "Intake", "Ready", "Received", null,
                null, 0, "", new DateTime(2026, 3, 1, 9, 30, 0));

            // The lookup key keeps its trailing space and still finds the trimmed job number that
            // was stored.
            var history = JobCardStatusAuditService.LoadJobHistory(conn, 1, "JC-26-0001 ");

            Assert.Equal(new[] { "Intake", "Ready" }, history.Select(h => h.ToKey));
            Assert.Equal("Received", history[0].ToLabel);
            // The carriage return and the line feed each become one space, hence two spaces
            // between the words.
            Assert.Equal("Customer  waiting", history[0].Reason);
            Assert.Equal("alice", history[0].ChangedBy);
            Assert.Equal("", history[0].FromKey);
            Assert.Equal("Received", history[1].FromLabel);
            Assert.Equal("Ready", history[1].ToLabel);
            Assert.Equal("System", history[1].ChangedBy);
            Assert.Equal(new DateTime(2026, 3, 1, 9, 30, 0), history[1].ChangedAt);
            // The order date comes back as an ISO text date, not a DateTime.
            Assert.Equal("2026-03-01", history[1].OrderDate);
            // An empty from key is written as NEW in the short note, in the form from>to.
            Assert.Equal(new[] { "NEW>Intake", "Intake>Ready" }, conn.Query<string>("SELECT short_note FROM Audit_Trial ORDER BY Id;"));
            Assert.Equal(new[] { 7L, 1L }, conn.Query<long>("SELECT modifiedBy FROM Audit_Trial ORDER BY Id;"));
        }

        [Fact]
        public void NothingIsRecordedWithoutAJobNumberOrATargetStage()
        {
            using var conn = TestDb.Open(TestDb.Create());
            // A blank job number or a blank target stage makes RecordTransition write nothing, and
            // reading a blank job number gives an empty list.
            JobCardStatusAuditService.RecordTransition(conn, 1, " ", OrderDate, "", "Intake", null, null, null, 1, "a");
            JobCardStatusAuditService.RecordTransition(conn, 1, "JC-1", OrderDate, "Intake", " ", null, null, null, 1, "a");

            Assert.Equal(0L, conn.ExecuteScalar<long>("SELECT COUNT(*) FROM Audit_Trial;"));
            Assert.Empty(JobCardStatusAuditService.LoadJobHistory(conn, 1, " "));
        }

        [Fact]
        public void BranchHistoryKeepsToTheBranchAndTheWholeDaysAsked()
        {
            using var conn = TestDb.Open(TestDb.Create());
            // JC-1 and JC-2 sit one minute apart on either side of midnight, so the day bounds
            // below can be checked at the edge.
            JobCardStatusAuditService.RecordTransition(conn, 1, "JC-1", OrderDate, "", "Intake", null, null, null, 1, "a", new DateTime(2026, 3, 1, 23, 59, 0));
            JobCardStatusAuditService.RecordTransition(conn, 1, "JC-2", OrderDate, "", "Intake", null, null, null, 1, "a", new DateTime(2026, 3, 2, 0, 0, 0));
            JobCardStatusAuditService.RecordTransition(conn, 1, "JC-3", OrderDate, "", "Intake", null, null, null, 1, "a", new DateTime(2026, 3, 3, 12, 0, 0));
            JobCardStatusAuditService.RecordTransition(conn, 2, "JC-4", OrderDate, "", "Intake", null, null, null, 1, "a", new DateTime(2026, 3, 2, 12, 0, 0));

            Assert.Equal(new[] { "JC-1", "JC-2", "JC-3" }, JobCardStatusAuditService.LoadBranchHistory(conn, 1).Select(h => h.JobNo));
            // A range from the 2nd to the 2nd keeps the whole 2nd, including 00:00, and drops
            // 23:59 on the 1st and noon on the 3rd.
            Assert.Equal(new[] { "JC-2" }, JobCardStatusAuditService.LoadBranchHistory(conn, 1, new DateTime(2026, 3, 2), new DateTime(2026, 3, 2)).Select(h => h.JobNo));
            // With only a start day the range stays open-ended, so JC-3 on the 3rd is included;
            // branch 2's JC-4 never appears.
            Assert.Equal(new[] { "JC-2", "JC-3" }, JobCardStatusAuditService.LoadBranchHistory(conn, 1, new DateTime(2026, 3, 2)).Select(h => h.JobNo));

            // A machine on the Thai Buddhist calendar still asks for, and reads back, the stored days.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // This culture counts years differently from the Gregorian calendar, so any
            // culture-dependent date formatting or parsing in the query would miss the stored
            // rows.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                var day = JobCardStatusAuditService.LoadBranchHistory(conn, 1, new DateTime(2026, 3, 2), new DateTime(2026, 3, 2));
                Assert.Equal(new[] { "JC-2" }, day.Select(h => h.JobNo));
                Assert.Equal(new DateTime(2026, 3, 2), day[0].ChangedAt);
            }
            finally
            {
                // CurrentCulture is per thread, so it is restored to keep later tests on the same
                // thread off the Thai calendar.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void RowsWithoutAReadablePayloadAreReadFromTheShortNote()
        {
            using var conn = TestDb.Open(TestDb.Create());
            // Raw rows, one with a null payload and one with unparseable text, force the reader to
            // rebuild keys from short_note.
            conn.Execute("INSERT INTO Audit_Trial (Module_type, Branch_Id, ref_no, ref_date, ref_type, Operation, modifiedOn, short_note, auditTrail) VALUES (1, 1, 'JC-9', '2026-03-01', 'JobCardStatus', 2, '2026-03-01 10:00:00', 'Ready>Delivered', NULL);");
            conn.Execute("INSERT INTO Audit_Trial (Module_type, Branch_Id, ref_no, ref_date, ref_type, Operation, modifiedOn, short_note, auditTrail) VALUES (1, 1, 'JC-9', '2026-03-01', 'JobCardStatus', 2, '2026-03-01 11:00:00', 'NEW>Intake', '{broken');");

            var history = JobCardStatusAuditService.LoadJobHistory(conn, 1, "JC-9");

            // Labels then equal the keys and ChangedBy stays empty rather than System.
            Assert.Equal(("Ready", "Delivered", "Ready", "Delivered", ""), (history[0].FromKey, history[0].ToKey, history[0].FromLabel, history[0].ToLabel, history[0].ChangedBy));
            Assert.Equal(("NEW", "Intake"), (history[1].FromKey, history[1].ToKey));
        }
    }
}
