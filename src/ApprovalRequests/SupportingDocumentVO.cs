/*
 * Describes a supporting document file. Create rejects an empty id, a blank name and a name over
 * 255 characters, and defaults the date to the current UTC time. It then calls the private
 * constructor, and equality compares all three stored values.
 */
using System;
using System.Collections.Generic;
using Volo.Abp;
using Volo.Abp.Domain.Values;

namespace Melteria.RequestsPortal.ApprovalRequests;

/// <summary>
/// Document value object for supporting documentation
/// </summary>
public class SupportingDocumentVO : ValueObject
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

    private SupportingDocumentVO() { }

    private SupportingDocumentVO(Guid fileId, string fileName, DateTime createdDate)
    {
        FileId = fileId;
        FileName = fileName;
        CreatedDate = createdDate;
    }

    public static SupportingDocumentVO Create(Guid fileId, string fileName, DateTime? createdDate = null)
    {
        Check.NotNull(fileId, nameof(fileId));
        Check.NotNullOrWhiteSpace(fileName, nameof(fileName));
        
        // The earlier null check always passes for a Guid, so only this comparison stops an empty
        // id.
        if (fileId == Guid.Empty)
            throw new ArgumentException("FileId cannot be empty", nameof(fileId));

        if (fileName.Length > 255)
            throw new ArgumentException("File name cannot exceed 255 characters", nameof(fileName));

        // A null date becomes DateTime.UtcNow, while a supplied date is kept unchanged, whatever
        // its kind.
        return new SupportingDocumentVO(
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
