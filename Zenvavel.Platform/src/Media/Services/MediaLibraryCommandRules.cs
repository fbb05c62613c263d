namespace Zenvavel.Platform.Features.Media.Services;

/// <summary>
/// Decides whether a signed-in author may issue one elFinder command, before the command touches
/// anything. The check walks every hash a command names and refuses the command when any of them
/// sits in a volume that author may not change or remove.
/// </summary>
public static class MediaLibraryCommandRules
{
    /// <summary>
    /// Whether there is a single volume and it is unrestricted, in which case the command may
    /// proceed without anything being hashed or compared.
    /// </summary>
    public static bool AreUnrestricted(IReadOnlyList<MediaLibraryVolume> volumes)
    {
        ArgumentNullException.ThrowIfNull(volumes);
        return volumes.Count == 1 && volumes[0] is { CanChangeExisting: true, CanRemoveExisting: true };
    }

    /// <summary>
    /// The reason a command may not run, or null when it may. <paramref name="values"/> returns the
    /// request values sent under one key; both the bracketed keys ("targets[]") and the bare keys
    /// are read.
    /// </summary>
    public static async Task<string?> RefuseAsync(
        string command,
        IReadOnlyList<MediaLibraryVolume> volumes,
        Func<string, IReadOnlyList<string>> values,
        IReadOnlyList<string> uploadedFileNames,
        Func<string, Task<MediaLibraryEntry?>> resolve)
    {
        ArgumentNullException.ThrowIfNull(volumes);
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(uploadedFileNames);
        ArgumentNullException.ThrowIfNull(resolve);

        // A single unrestricted volume needs no volume parsing or filesystem access.
        if (AreUnrestricted(volumes))
        {
            return null;
        }

        switch (command)
        {
            case "rm":
                // Any one protected target refuses the whole removal; a hash that maps to no
                // volume is not checked here.
                foreach (var hash in Values("targets[]", "targets"))
                {
                    var volume = ElFinderService.VolumeOf(volumes, hash);
                    if (volume is not null && !volume.CanRemoveExisting)
                    {
                        return Forbidden(volume, "حذف کنید");
                    }
                }

                return null;

            case "rename":
            case "resize":
                foreach (var hash in Values("target"))
                {
                    var volume = ElFinderService.VolumeOf(volumes, hash);
                    if (volume is not null && !volume.CanChangeExisting)
                    {
                        return Forbidden(volume, "تغییر دهید");
                    }
                }

                return null;

            case "upload":
                // Each file goes into the folder named by its upload_path entry, or into the target
                // folder. An existing name in a volume the author may not change would be replaced,
                // so the names are checked against what is already on disk.
                var target = Values("target").FirstOrDefault();
                // upload_path entries pair with uploaded files by index; a file with no entry at
                // its index goes into the target folder.
                var folders = Values("upload_path[]", "upload_path");
                var renames = Values("renames[]", "renames");
                var placedIn = folders.ToList();
                if (target is not null)
                {
                    placedIn.Add(target);
                }

                // An upload may carry renames[] entries to skip a name already in use. Those are
                // writes too, so any of them placed in a volume the author may not change is
                // refused even when none of the uploaded names happens to collide.
                if (renames.Count > 0)
                {
                    var refused = placedIn
                        .Select(VolumeOf)
                        .FirstOrDefault(volume => volume is not null && !volume.CanChangeExisting);
                    if (refused is not null)
                    {
                        return Forbidden(refused, "تغییر نام دهید");
                    }
                }

                for (var index = 0; index < uploadedFileNames.Count; index++)
                {
                    // With neither an upload_path entry nor a target, the hash is null and is
                    // passed on to VolumeOf as is.
                    var hash = index < folders.Count ? folders[index] : target;
                    var volume = ElFinderService.VolumeOf(volumes, hash);
                    if (volume is not null
                        && !volume.CanChangeExisting
                        && await ExistingNameAsync(resolve, hash!, uploadedFileNames[index]).ConfigureAwait(false) is { } existing)
                    {
                        return Replaced(volume, existing);
                    }
                }

                return null;

            case "paste":
                var destination = Values("dst").FirstOrDefault();
                var into = VolumeOf(destination);
                var sources = Values("targets[]", "targets");
                // elFinder sends cut=1 for a move; anything else is a copy.
                var moving = Values("cut").Contains("1");

                if (moving)
                {
                    // A move removes the entry from where it was, so the author must be allowed to
                    // change the source volume, and a move between two libraries is refused.
                    foreach (var hash in sources)
                    {
                        var volume = VolumeOf(hash);
                        if (volume is not null && !volume.CanChangeExisting)
                        {
                            return Forbidden(volume, "جابه\u200Cجا کنید");
                        }

                        // Volumes are records, so != compares their values, not references.
                        if (volume is not null && into is not null && volume != into)
                        {
                            return CrossLibraryMove;
                        }
                    }
                }

                // A null destination volume or one the author may change needs no collision check.
                if (into is null || into.CanChangeExisting)
                {
                    return null;
                }

                if (Values("renames[]", "renames").Count > 0)
                {
                    return Forbidden(into, "تغییر نام دهید");
                }

                foreach (var hash in sources)
                {
                    // Each source is resolved to its full path so that only its last segment is
                    // looked up in the destination folder.
                    var entry = await resolve(hash).ConfigureAwait(false);
                    if (entry is not null
                        && await ExistingNameAsync(resolve, destination!, entry.FullName).ConfigureAwait(false) is { } existing)
                    {
                        return Replaced(into, existing);
                    }
                }

                return null;

            default:
                return null;
        }

        // Every non-empty value sent under any of the given keys.
        List<string> Values(params string[] names)
        {
            // Empty values are dropped so an empty hash never reaches the volume lookup or the
            // resolver.
            return names.SelectMany(values).Where(value => value.Length > 0).ToList();
        }

        MediaLibraryVolume? VolumeOf(string? hash)
        {
            return ElFinderService.VolumeOf(volumes, hash);
        }
    }

    /// <summary>
    /// The name of <paramref name="path"/> when the folder addressed by
    /// <paramref name="folderHash"/> already holds a file or folder of that name, otherwise null.
    /// </summary>
    private static async Task<string?> ExistingNameAsync(Func<string, Task<MediaLibraryEntry?>> resolve, string folderHash, string path)
    {
        // Only a name is left of the path; the folder it lands in is resolved from its hash.
        var name = Path.GetFileName(path.TrimEnd('/', '\\'));
        // An empty name, or a hash that is not a folder, reports no collision and lets the command
        // through.
        if (name.Length == 0 || await resolve(folderHash).ConfigureAwait(false) is not { IsDirectory: true } folder)
        {
            return null;
        }

        var full = Path.Combine(folder.FullName, name);
        return File.Exists(full) || Directory.Exists(full) ? name : null;
    }

    private static string Forbidden(MediaLibraryVolume volume, string action)
    {
        return $"فایل\u200Cهای «{volume.Alias}» را نمی\u200Cتوانید {action}؛ این کار در این کتابخانه برای شما مجاز نیست.";
    }

    private const string CrossLibraryMove =
        "جابه\u200Cجایی میان دو کتابخانه شناسهٔ فایل را عوض می\u200Cکند و هر پیوندی به آن را می\u200Cشکند؛ به\u200Cجایش کپی کنید.";

    private static string Replaced(MediaLibraryVolume volume, string name)
    {
        return $"«{name}» از قبل در «{volume.Alias}» هست و فایل\u200Cهای موجود این کتابخانه را نمی\u200Cتوانید جایگزین کنید؛ با نام دیگری بفرستید.";
    }
}
