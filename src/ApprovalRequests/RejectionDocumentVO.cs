/*
 * Describes a file attached to a rejection. Create checks the id and name, uses the current UTC
 * time when no date is given, and builds the instance through the private constructor. Equality is
 * taken over the id, name and date.
 */
using System;
using System.Collections.Generic;
using Volo.Abp;
using Volo.Abp.Domain.Values;

namespace Melteria.RequestsPortal.ApprovalRequests;

/// <summary>
/// Document value object for rejection files
/// </summary>
public class RejectionDocumentVO : ValueObject
{
    /// <summary>
    /// File ID from the file management system
    /// </summary>
    public Guid FileId { get; private set; }

    /// <summary>
    /// Original file name
    /// </summary>
    public string FileName { get; private set; }

    /// <summary>
    /// When the file was attached
    /// </summary>
    public DateTime CreatedDate { get; private set; }

    private RejectionDocumentVO() { }

    private RejectionDocumentVO(Guid fileId, string fileName, DateTime createdDate)
    {
        FileId = fileId;
        FileName = fileName;
        CreatedDate = createdDate;
    }

    public static RejectionDocumentVO Create(Guid fileId, string fileName, DateTime? createdDate = null)
    {
        Check.NotNull(fileId, nameof(fileId));
        Check.NotNullOrWhiteSpace(fileName, nameof(fileName));
        
        // A Guid cannot be null, so this is the test that actually refuses an unset id equal to
        // Guid.Empty.
        if (fileId == Guid.Empty)
            throw new ArgumentException("FileId cannot be empty", nameof(fileId));

        if (fileName.Length > 255)
            throw new ArgumentException("File name cannot exceed 255 characters", nameof(fileName));

        // CreatedDate takes part in equality, so attaching the same file twice with default dates
        // yields two unequal values.
        return new RejectionDocumentVO(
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
