namespace Zenvavel.Platform.Features.Media.Models;

/// <summary>
/// محتوای مودال مدیای پلتفرم (انتخاب فایل و آپلود).
/// </summary>
public sealed record MediaIndexModel(
    bool IsPicker,
    string Kind,
    bool Multiple,
    bool CanManage,
    bool CanDelete,
    long MaxFileSizeBytes,
    long MaxVideoFileSizeBytes,
    int MaxBatchFiles);
