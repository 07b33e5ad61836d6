/*
 * Validates a file reference for a service request and holds it as an immutable value object whose
 * equality comes from its file id, name and creation time.
 */
using System;
using System.Collections.Generic;
using Volo.Abp;
using Volo.Abp.Domain.Values;

namespace Melteria.RequestsPortal.ApprovalRequests;

/// <summary>
/// Value object representing a document attached to a service request.
/// </summary>
public class ApprovalDocumentVO : ValueObject
{
    public Guid FileId { get; private set; }
    public string FileName { get; private set; } = null!;
    public DateTime CreatedDate { get; private set; }

    private ApprovalDocumentVO() { }

    private ApprovalDocumentVO(Guid fileId, string fileName, DateTime createdDate)
    {
        FileId = fileId;
        FileName = fileName;
        CreatedDate = createdDate;
    }

    public static ApprovalDocumentVO Create(
        Guid fileId,
        string fileName,
        DateTime? createdDate = null)
    {
        Check.NotNull(fileId, nameof(fileId));
        Check.NotNullOrWhiteSpace(fileName, nameof(fileName));

        // A Guid is a value type, so the all-zero id is the only invalid id left to reject here.
        if (fileId == Guid.Empty)
        {
            throw new ArgumentException("FileId cannot be empty", nameof(fileId));
        }

        // Whitespace-only names fail above, so an accepted name has 1 to 255 characters.
        if (fileName.Length > 255)
        {
            throw new ArgumentException("File name cannot exceed 255 characters", nameof(fileName));
        }

        return new ApprovalDocumentVO(
            fileId,
            fileName,
            createdDate ?? DateTime.UtcNow);
    }

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return FileId;
        yield return FileName;
        yield return CreatedDate;
    }
}
