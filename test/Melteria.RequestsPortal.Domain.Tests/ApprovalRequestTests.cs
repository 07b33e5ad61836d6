/*
 * Exercises the approval-request aggregate and its domain manager inside the shared ABP
 * application. Three helpers build the inputs: a valid creation payload, a request driven through
 * create, submit and approve, and an unattached extension for a given request. Most tests chain
 * entity methods in memory and assert the resulting status, audit-log wording, raised local events
 * or thrown exceptions. The first test stores and reloads through the repository, and the manager
 * tests resolve IApprovalRequestManager from the container. Every helper call mints new Guid ids,
 * so requests never collide in the store that all tests in the class share.
 */
using Melteria.Masterdata.Enums;
using Melteria.RequestsPortal.ApprovalRequests;
using Melteria.RequestsPortal.ApprovalRequests.Events;
using Melteria.RequestsPortal.Args;
using Melteria.RequestsPortal.Data;
using Melteria.RequestsPortal.Enums;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace Melteria.RequestsPortal.Domain.Tests;

/// <summary>
/// xUnit builds one PortalApplication for the whole class and injects it into each test instance,
/// so the tests share one container and its repositories.
/// </summary>
public class ApprovalRequestTests : IClassFixture<PortalApplication>
{
    private readonly PortalApplication _app;

    public ApprovalRequestTests(PortalApplication app)
    {
        _app = app;
    }

    /// <summary>
    /// Returns a payload that passes both ApprovalRequestEntity.Create and the manager's
    /// validation. The validation test expects success for the defaults. The request date sits one
    /// hour in the past to stay clear of the future-date rule. The non-blank CreatorName causes the
    /// single creation audit entry. The patientId parameter lets a test pass a blank or badly
    /// formatted id.
    /// </summary>
    internal static CreateApprovalRequestArgs CreateArgs(string patientId = "MRN1001") => new()
    {
        Id = Guid.NewGuid(),
        PatientName = "Mona Adel",
        PatientId = patientId,
        InsuranceProviderId = Guid.NewGuid(),
        InsuranceProviderName = "Yodawy",
        PolicyNumber = "CARD-77",
        ReferringPhysicianId = Guid.NewGuid(),
        ReferringPhysicianName = "Dr. Samir",
        VisitType = ApprovalVisitTypeEnum.Outpatient,
        Priority = Priority.High,
        RequestDate = DateTime.UtcNow.AddHours(-1),
        SupportingDocuments = [(Guid.NewGuid(), "referral.pdf")],
        Services = [(Guid.NewGuid(), "CBC")],
        CreatorId = "u1",
        CreatorName = "Reception"
    };

    /// <summary>
    /// Create, SubmitForApproval and Approve must run in this order, because Approve is refused
    /// unless the request is Submitted. The expiry ten days ahead passes the past-expiry check and
    /// keeps the request extendable. No PatientValue is set here. insuranceValue is the base that
    /// an applied extension adds to, for example 1000 + 250 = 1250.
    /// </summary>
    internal static ApprovalRequestEntity Approved(decimal? insuranceValue = 1000m)
    {
        var request = ApprovalRequestEntity.Create(CreateArgs());
        request.SubmitForApproval(Guid.NewGuid(), "Reception", DateTime.UtcNow);
        request.Approve(new ApproveApprovalRequestArgs
        {
            ApproverId = Guid.NewGuid(),
            ApproverName = "Insurer",
            ApprovalTime = DateTime.UtcNow,
            ApprovalExpiryDate = DateTime.UtcNow.AddDays(10),
            InsuranceValue = insuranceValue,
            ApprovalNotes = "OK"
        });
        return request;
    }

    /// <summary>
    /// Builds an extension but does not attach it; AddExtension on the request does that. The
    /// defaults of 250 and 40 are the amounts behind the 1250 and 40 assertion. Passing nulls gives
    /// an extension that changes no amounts.
    /// </summary>
    private static ApprovalExtensionEntity Extension(ApprovalRequestEntity request, decimal? insuranceValue = 250m,
        decimal? patientValue = 40m) => ApprovalExtensionEntity.Create(new ExtendApprovalRequestArgs
        {
            Id = Guid.NewGuid(),
            ApprovalRequestId = request.Id,
            ExtensionDate = DateTime.UtcNow.AddDays(30),
            Justification = "Longer stay",
            CreatedBy = Guid.NewGuid(),
            CreatorName = "Ward",
            InsuranceValue = insuranceValue,
            PatientValue = patientValue,
            Documents = [(Guid.NewGuid(), "report.pdf")]
        });

    [Fact]
    public async Task An_approval_request_is_created_saved_submitted_and_approved()
    {
        var args = CreateArgs();
        var request = ApprovalRequestEntity.Create(args);
        var repository = _app.Get<IRepository<ApprovalRequestEntity, Guid>>();
        await repository.InsertAsync(request);

        // Reloading by id shows that the patient and insurance value objects and the document,
        // service and audit collections survive a round trip through the repository.
        var stored = await repository.GetAsync(args.Id);
        Assert.Equal(("Mona Adel", "CARD-77", ApprovalStatusEnum.Pending), (stored.PatientInfo.Name, stored.InsuranceInfo.PolicyNumber, stored.Status));
        Assert.Equal("referral.pdf", Assert.Single(stored.SupportingDocuments).FileName);
        Assert.Equal("CBC", Assert.Single(stored.Services).ServiceName);
        Assert.Equal("Approval request created", Assert.Single(stored.AuditLogs).ActionDescription);

        var submitter = Guid.NewGuid();
        stored.SubmitForApproval(submitter, "Reception", DateTime.UtcNow);
        var approver = Guid.NewGuid();
        stored.Approve(new ApproveApprovalRequestArgs
        {
            ApproverId = approver,
            ApproverName = "Insurer",
            ApprovalTime = DateTime.UtcNow,
            ApprovalExpiryDate = DateTime.UtcNow.AddDays(5),
            InsuranceValue = 900m,
            PatientValue = 100m,
            ApprovalNotes = "Covered"
        });
        // The transitions change only the loaded entity, so UpdateAsync is needed to write them
        // back.
        await repository.UpdateAsync(stored);

        Assert.Equal((ApprovalStatusEnum.Approved, approver, 900m, submitter),
            (stored.Status, stored.ApproverId, stored.InsuranceValue, stored.SubmitterId));
        // GetAuditLogsByApprovalRequestId returns entries in the order the transitions happened:
        // create, submit, approve.
        Assert.Equal(["Approval request created", "Request submitted for approval", "Request approved"],
            stored.GetAuditLogsByApprovalRequestId(stored.Id).Select(l => l.ActionDescription));
        // Assert.Single shows that creation and submission raise no local event. Only Approve adds
        // an ApprovalRequestOutcomeEvent, and it carries the approver and the notes.
        var outcome = Assert.IsType<ApprovalRequestOutcomeEvent>(Assert.Single(stored.GetLocalEvents()));
        Assert.Equal((ApprovalStatusEnum.Approved, approver, "Covered"), (outcome.NewStatus, outcome.ApproverId, outcome.ApprovalNotes));
    }

    [Fact]
    public void A_request_made_without_creator_has_no_audit_entry()
    {
        var args = CreateArgs();
        // A whitespace-only creator name counts as no creator, so Create writes no audit entry. A
        // null Notes value is stored as an empty string.
        args.CreatorName = " ";
        args.Notes = null;

        var request = ApprovalRequestEntity.Create(args);

        Assert.Empty(request.AuditLogs);
        Assert.Equal(string.Empty, request.Notes);
    }

    [Fact]
    public void Transitions_are_refused_from_the_wrong_status()
    {
        // A fresh request is Pending. Reject, Suspend, MarkAsOBR, AddExtension and SetApprovalData
        // are all refused from that status with InvalidOperationException.
        var pending = ApprovalRequestEntity.Create(CreateArgs());
        Assert.Throws<InvalidOperationException>(() => pending.Reject("r", "c", "u", "n"));
        Assert.Throws<InvalidOperationException>(() => pending.Suspend("c", "u", "n"));
        Assert.Throws<InvalidOperationException>(() => pending.MarkAsOBR("u", "n"));
        Assert.Throws<InvalidOperationException>(() => pending.AddExtension(Extension(pending), "Ward"));
        Assert.Throws<InvalidOperationException>(() => pending.SetApprovalData(Guid.NewGuid(), DateTime.UtcNow));

        // From Approved, resubmitting, unsuspending and discharging are refused. Cancel succeeds
        // once, and a second Cancel then throws because the request is already Cancelled.
        var approved = Approved();
        Assert.Throws<InvalidOperationException>(() => approved.SubmitForApproval(Guid.NewGuid(), "n", DateTime.UtcNow));
        Assert.Throws<InvalidOperationException>(() => approved.Unsuspend("c", "u", "n"));
        Assert.Throws<InvalidOperationException>(() => approved.MarkAsDischarged("u", "n"));
        approved.Cancel("Duplicate", "Opened twice", "u", "n");
        Assert.Throws<InvalidOperationException>(() => approved.Cancel("Again", "c", "u", "n"));
    }

    [Fact]
    public void Approval_rejects_a_past_expiry_and_negative_amounts()
    {
        var request = ApprovalRequestEntity.Create(CreateArgs());
        request.SubmitForApproval(Guid.NewGuid(), "n", DateTime.UtcNow);
        // A local factory gives each case fresh, otherwise valid arguments, so each case breaks
        // exactly one rule.
        ApproveApprovalRequestArgs Args() => new() { ApproverId = Guid.NewGuid(), ApproverName = "Insurer", ApprovalTime = DateTime.UtcNow };

        var past = Args(); past.ApprovalExpiryDate = DateTime.UtcNow.AddMinutes(-1);
        var negativeInsurance = Args(); negativeInsurance.InsuranceValue = -1m;
        // Even the smallest negative amount is refused; zero is not exercised here.
        var negativePatient = Args(); negativePatient.PatientValue = -0.01m;
        Assert.Throws<InvalidOperationException>(() => request.Approve(past));
        Assert.Throws<InvalidOperationException>(() => request.Approve(negativeInsurance));
        Assert.Throws<InvalidOperationException>(() => request.Approve(negativePatient));
        // Arguments missing the approver name and approval time fail with ArgumentException rather
        // than InvalidOperationException. None of the failed attempts changes the status, which
        // stays Submitted.
        Assert.Throws<ArgumentException>(() => request.Approve(new ApproveApprovalRequestArgs { ApproverId = Guid.NewGuid() }));
        Assert.Equal(ApprovalStatusEnum.Submitted, request.Status);
    }

    [Fact]
    public void Reject_suspend_and_unsuspend_raise_outcomes_and_audit_entries()
    {
        var rejected = ApprovalRequestEntity.Create(CreateArgs());
        rejected.SubmitForApproval(Guid.NewGuid(), "n", DateTime.UtcNow);
        // An expiration date is set before rejecting to show that Reject clears it back to null.
        rejected.SetExpirationDate(DateTime.UtcNow.AddDays(3));
        rejected.Reject("Not covered", "Plan excludes it", "u2", "Insurer");
        Assert.Equal((ApprovalStatusEnum.Rejected, "Not covered", (DateTime?)null), (rejected.Status, rejected.RejectionReason, rejected.ExpirationDate));
        var rejection = Assert.IsType<ApprovalRequestOutcomeEvent>(rejected.GetLocalEvents().Last());
        // The rejection event carries the reason and the comment but no approval notes. The audit
        // text appends the reason after "Reason: ".
        Assert.Equal((ApprovalStatusEnum.Rejected, "Not covered", "Plan excludes it", (string?)null),
            (rejection.NewStatus, rejection.Reason, rejection.Comment, rejection.ApprovalNotes));
        Assert.Equal("Request rejected. Reason: Not covered", rejected.AuditLogs.Last().ActionDescription);

        var suspended = ApprovalRequestEntity.Create(CreateArgs());
        suspended.SubmitForApproval(Guid.NewGuid(), "n", DateTime.UtcNow);
        suspended.Suspend("Need lab results", "u2", "Insurer");
        // Suspend remembers the status it left, here Submitted, in StatusBeforeSuspension. Its
        // event carries the text as Comment and leaves Reason null.
        Assert.Equal((ApprovalStatusEnum.Suspended, ApprovalStatusEnum.Submitted), (suspended.Status, suspended.StatusBeforeSuspension));
        var suspension = Assert.IsType<ApprovalRequestOutcomeEvent>(Assert.Single(suspended.GetLocalEvents()));
        Assert.Equal((ApprovalStatusEnum.Suspended, (string?)null, "Need lab results"), (suspension.NewStatus, suspension.Reason, suspension.Comment));

        // Unsuspend restores the remembered status and clears both the memory and the suspension
        // comment. The documents passed in are appended after the existing ones, not put in their
        // place. The last audit entry records Suspended as its previous status.
        suspended.Unsuspend("Results attached", "u1", "Reception", [SupportingDocumentVO.Create(Guid.NewGuid(), "labs.pdf")]);
        Assert.Equal((ApprovalStatusEnum.Submitted, (ApprovalStatusEnum?)null, (string?)null),
            (suspended.Status, suspended.StatusBeforeSuspension, suspended.SuspensionComment));
        Assert.Equal(["referral.pdf", "labs.pdf"], suspended.SupportingDocuments.Select(d => d.FileName));
        Assert.Equal(ApprovalStatusEnum.Suspended, suspended.AuditLogs.Last().PreviousStatus);
    }

    [Fact]
    public void Observation_admission_discharge_and_free_status_updates()
    {
        var observed = Approved();
        // An approved request can go to observation (OBR) and then be discharged.
        observed.MarkAsOBR("u", "Ward");
        observed.MarkAsDischarged("u", "Ward");
        Assert.Equal(ApprovalStatusEnum.Discharged, observed.Status);

        var admitted = Approved();
        admitted.MarkAsAdmitted("u", "Ward");
        // Once admitted, MarkAsOBR is refused, but discharge is still allowed.
        Assert.Throws<InvalidOperationException>(() => admitted.MarkAsOBR("u", "Ward"));
        admitted.MarkAsDischarged("u", "Ward");
        // SkipLast(1).Last() picks the entry just before the discharge entry, which is the OBR
        // entry.
        Assert.Equal("Request marked as Observation (OBR)", observed.AuditLogs.SkipLast(1).Last().ActionDescription);
        Assert.Equal(["Patient admitted", "Patient discharged"], admitted.AuditLogs.TakeLast(2).Select(l => l.ActionDescription));

        var decided = new DateTime(2026, 1, 5, 0, 0, 0, DateTimeKind.Utc);
        admitted.SetExpirationDate(DateTime.UtcNow.AddDays(1));
        // UpdateStatus moves to any status without transition checks. A move to Rejected stores
        // the given decision date, clears the expiration date, and writes a from/to audit text
        // built from the enum names.
        admitted.UpdateStatus(ApprovalStatusEnum.Rejected, "u", "Insurer", decided);
        Assert.Equal((ApprovalStatusEnum.Rejected, decided, (DateTime?)null), (admitted.Status, admitted.DecisionDate, admitted.ExpirationDate));
        Assert.Equal("Status changed from Discharged to Rejected", admitted.AuditLogs.Last().ActionDescription);
        // A move back to Pending uses its own audit wording instead of the from/to text.
        admitted.UpdateStatus(ApprovalStatusEnum.Pending, "u", "Insurer");
        Assert.Equal("Request reset to pending", admitted.AuditLogs.Last().ActionDescription);
        // An empty user id is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => admitted.UpdateStatus(ApprovalStatusEnum.Approved, "", "Insurer"));
    }

    [Fact]
    public void Details_documents_and_services_are_replaced_and_checked()
    {
        var request = ApprovalRequestEntity.Create(CreateArgs());
        var service = Guid.NewGuid();
        // UpdateDetails sets every detail from the arguments rather than merging. The policy
        // number is omitted here, so it becomes null. The two services share one id, and only the
        // first, "MRI", is kept.
        request.UpdateDetails(new UpdateApprovalRequestDetailsArgs
        {
            PatientName = "Mona A. Adel",
            PatientId = "MRN1001",
            InsuranceProviderId = Guid.NewGuid(),
            InsuranceProviderName = "Other insurer",
            ReferringPhysicianId = Guid.NewGuid(),
            ReferringPhysicianName = "Dr. Hala",
            VisitType = ApprovalVisitTypeEnum.Inpatient,
            Priority = Priority.Urgent,
            RequestDate = DateTime.UtcNow,
            Services = [(service, "MRI"), (service, "MRI again")],
            ModifierId = "u3",
            ModifierName = "Clerk"
        });
        Assert.Equal(("Mona A. Adel", "Other insurer", (string?)null, ApprovalVisitTypeEnum.Inpatient),
            (request.PatientInfo.Name, request.InsuranceInfo.ProviderName, request.InsuranceInfo.PolicyNumber, request.VisitType));
        Assert.Equal("MRI", Assert.Single(request.Services).ServiceName);
        Assert.Equal("Approval request details updated", request.AuditLogs.Last().ActionDescription);

        var fileId = Guid.NewGuid();
        request.SetApprovalDocuments([ApprovalDocumentVO.Create(fileId, "approval.pdf"), ApprovalDocumentVO.Create(Guid.NewGuid(), "letter.pdf")]);
        // Removing an approval document by an unknown id is silently ignored, unlike removing an
        // extension document of an unknown extension.
        request.RemoveApprovalDocument(fileId);
        request.RemoveApprovalDocument(Guid.NewGuid());
        Assert.Equal("letter.pdf", Assert.Single(request.ApprovalDocuments).FileName);
        request.SetRejectionDocuments([RejectionDocumentVO.Create(fileId, "denial.pdf")]);
        request.RemoveRejectionDocument(fileId);
        Assert.Empty(request.RejectionDocuments);
        // Passing null empties the supporting documents rather than throwing.
        request.SetSupportingDocuments(null);
        Assert.Empty(request.SupportingDocuments);

        Assert.Throws<ArgumentException>(() => ServiceInfoVO.Create(Guid.Empty, "MRI"));
        // A 256-character file name is refused, so the name limit is at most 255.
        Assert.Throws<ArgumentException>(() => SupportingDocumentVO.Create(Guid.NewGuid(), new string('a', 256)));
        Assert.Throws<ArgumentException>(() => ExtensionDocumentVO.Create(Guid.Empty, "a.pdf"));
        Assert.Throws<ArgumentException>(() => ApprovalRequestEntity.Create(CreateArgs(patientId: " ")));
    }

    [Fact]
    public void Expiry_and_follow_up_checks()
    {
        var request = ApprovalRequestEntity.Create(CreateArgs());
        // With no expiration date the request is not expired; a date one minute in the past makes
        // it expired.
        Assert.False(request.IsExpired());
        request.SetExpirationDate(DateTime.UtcNow.AddMinutes(-1));
        Assert.True(request.IsExpired());

        // With no submission date no follow-up is due. The limit falls between 7 days 23 hours and
        // 8 days 1 minute after submission.
        Assert.False(request.RequiresFollowUp());
        request.UpdateSubmissionDate(DateTime.UtcNow.AddDays(-7).AddHours(-23));
        Assert.False(request.RequiresFollowUp());
        request.UpdateSubmissionDate(DateTime.UtcNow.AddDays(-8).AddMinutes(-1));
        Assert.True(request.RequiresFollowUp());
        // Submitting with a date nine days back stores that date as the submission date. The
        // Submitted request then still needs follow-up.
        request.SubmitForApproval(Guid.NewGuid(), "n", DateTime.UtcNow.AddDays(-9));
        Assert.True(request.RequiresFollowUp());
    }

    [Fact]
    public void Extensions_are_added_decided_and_applied()
    {
        var request = Approved(insuranceValue: 1000m);
        var extension = Extension(request);
        // AddExtension puts the extension in Submitted. While it is open the request has a pending
        // extension, so a second AddExtension is refused. Applying the extension is also refused
        // until it is approved.
        request.AddExtension(extension, "Ward");
        Assert.Equal(ExtensionStatusEnum.Submitted, extension.Status);
        Assert.True(request.HasPendingExtension());
        Assert.StartsWith("Extension submitted for approval until", request.AuditLogs.Last().ActionDescription);
        Assert.Throws<InvalidOperationException>(() => request.AddExtension(Extension(request), "Ward"));
        Assert.Throws<InvalidOperationException>(() => request.UpdateExpiryFromExtension(extension));

        extension.Suspend("Missing report", "u2", "Insurer");
        // A suspended extension cannot be approved until Unsuspend returns it to Submitted. Each
        // status change appends an extension audit entry, giving the four statuses asserted below.
        Assert.Throws<InvalidOperationException>(() => extension.Approve(new ApproveExtensionArgs { ApproverId = "u2", ApproverName = "Insurer" }));
        extension.Unsuspend("Report sent", "u2", "Insurer");
        extension.Approve(new ApproveExtensionArgs { ApproverId = "u2", ApproverName = "Insurer", ApprovalNotes = "Fine" });
        Assert.Equal((ExtensionStatusEnum.Approved, "Insurer"), (extension.Status, extension.DecisionByName));
        Assert.Equal([ExtensionStatusEnum.Submitted, ExtensionStatusEnum.Suspended, ExtensionStatusEnum.Submitted, ExtensionStatusEnum.Approved],
            extension.AuditLogs.Select(l => l.NewStatus));
        // An approved extension can no longer be cancelled.
        Assert.Throws<InvalidOperationException>(() => extension.Cancel(new CancelExtensionArgs { Reason = "r", Comment = "c", UserId = "u", UserName = "n" }));

        // Applying the approved extension sets the expiry to the extension date. It adds 250 to
        // the approved 1000 for 1250. The patient value ends at 40, because Approved set none.
        request.UpdateExpiryFromExtension(extension);
        Assert.Equal((extension.ExtensionDate, 1250m, 40m), (request.ApprovalExpiryDate!.Value, request.InsuranceValue!.Value, request.PatientValue!.Value));

        // With the first extension approved nothing is pending, so a second one, with no amounts,
        // can be added. GetLatestExtension and GetTotalExtensions then reflect both extensions.
        var second = Extension(request, insuranceValue: null, patientValue: null);
        request.AddExtension(second, "Ward");
        Assert.Same(second, request.GetLatestExtension());
        Assert.Equal(2, request.GetTotalExtensions());
        var fileId = second.Documents.Single().FileId;
        request.RemoveExtensionDocument(second.Id, fileId);
        Assert.Empty(second.Documents);
        // Naming an extension the request does not have throws, unlike removing an unknown
        // approval document.
        Assert.Throws<InvalidOperationException>(() => request.RemoveExtensionDocument(Guid.NewGuid(), fileId));

        // Rejecting stores the rejection documents on the extension and ends the pending state.
        second.Reject(new RejectExtensionArgs { Reason = "Too long", Comment = "Max 14 days", UserId = "u2", UserName = "Insurer", Documents = [(Guid.NewGuid(), "policy.pdf")] });
        Assert.Equal("policy.pdf", Assert.Single(second.RejectionDocuments).FileName);
        Assert.False(request.HasPendingExtension());
    }

    [Fact]
    public void Rejecting_or_cancelling_the_request_cancels_its_open_extensions()
    {
        var request = Approved();
        var open = Extension(request);
        request.AddExtension(open, "Ward");
        open.Suspend("Wait", "u2", "Insurer");

        // Cancelling the request also cancels an extension that is still open, here a suspended
        // one, with the fixed reason "Parent status changed".
        request.Cancel("Patient left", "Discharged elsewhere", "u1", "Reception");

        Assert.Equal(ExtensionStatusEnum.Cancelled, open.Status);
        Assert.Equal("Parent status changed", open.CancellationReason);
        Assert.Equal(ApprovalStatusEnum.Cancelled, request.Status);
    }

    [Fact]
    public async Task Validation_reports_every_broken_rule_in_localized_text()
    {
        var manager = _app.Get<IApprovalRequestManager>();
        // The default payload passes every rule.
        Assert.True((await manager.ValidateApprovalRequestAsync(CreateArgs())).IsSuccess);

        // This payload breaks four rules at once: the patient id format, an outpatient visit with
        // Urgent priority, a request date in the future, and a submission date before the request
        // date. Validation reports all four rather than stopping at the first.
        var args = CreateArgs(patientId: "MRN-1");
        args.Priority = Priority.Urgent;
        args.RequestDate = DateTime.UtcNow.AddDays(1);
        args.SubmissionDate = DateTime.UtcNow;

        var messages = (await manager.ValidateApprovalRequestAsync(args)).Errors.Select(e => e.Message).ToList();

        Assert.Equal(4, messages.Count);
        Assert.Contains("MRN-1", messages[0]);
        Assert.Contains("Outpatient", messages[1]);
        Assert.Contains("Urgent", messages[1]);
        // The messages are localized text filled with the offending values, so the raw resource
        // keys must not appear in any of them.
        Assert.All(messages, m => Assert.DoesNotContain(m, new[] { "InvalidPatientIdFormat", "InvalidVisitTypePriorityCombination",
            "RequestDateCannotBeInFuture", "SubmissionDateMustBeAfterRequestDate" }));
    }

    [Fact]
    public async Task Extension_eligibility_rules()
    {
        var manager = _app.Get<IApprovalRequestManager>();
        var request = Approved();
        // An approved request with a future expiry and no extension passes both manager checks and
        // the entity's own CanBeExtended.
        Assert.True((await manager.CanExtendApprovalAsync(request)).Value);
        Assert.True((await manager.CanCreateExtensionAsync(request)).Value);
        Assert.True(request.CanBeExtended());

        request.AddExtension(Extension(request), "Ward");
        // An open extension makes CanCreateExtensionAsync return a failed result whose single
        // message is localized text, not the key.
        var blocked = await manager.CanCreateExtensionAsync(request);
        Assert.True(blocked.IsFailed);
        Assert.DoesNotContain("ExtensionAlreadyPending", blocked.Errors.Single().Message);

        var expired = Approved();
        expired.SetExpirationDate(DateTime.UtcNow.AddMinutes(-1));
        // An expired approval, and a request that was never approved, give a false value instead
        // of true.
        Assert.False((await manager.CanCreateExtensionAsync(expired)).Value);
        Assert.False(expired.CanBeExtended());
        Assert.False((await manager.CanExtendApprovalAsync(ApprovalRequestEntity.Create(CreateArgs()))).Value);
    }

    /// <summary>
    /// Each row pins one entry of the manager's visit-type and priority table of processing days.
    /// The last row passes a raw cast value.
    /// </summary>
    [Theory]
    [InlineData(ApprovalVisitTypeEnum.Inpatient, Priority.Urgent, 3)]
    [InlineData(ApprovalVisitTypeEnum.Outpatient, Priority.High, 3)]
    [InlineData(ApprovalVisitTypeEnum.Inpatient, Priority.Medium, 5)]
    [InlineData(ApprovalVisitTypeEnum.Outpatient, Priority.Low, 5)]
    [InlineData((ApprovalVisitTypeEnum)9, Priority.Low, 11)]
    public async Task Processing_time_follows_the_table(ApprovalVisitTypeEnum visitType, Priority priority, int days)
    {
        Assert.Equal(days, (await _app.Get<IApprovalRequestManager>().CalculateProcessingTimeAsync(visitType, priority)).Value);
    }

    [Fact]
    public async Task The_null_schema_migrator_completes()
    {
        // The test passes if MigrateAsync completes without throwing.
        await _app.Get<IRequestsPortalDbSchemaMigrator>().MigrateAsync();
    }
}
