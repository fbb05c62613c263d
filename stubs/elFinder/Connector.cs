// Stand-in for the elFinder.NetCore package: its 1.6.0 release needs SixLabors.ImageSharp 3 (a paid
// licence) and fails to load without it, so Zenvavel.Platform compiles these files in its place.
// Only the members Zenvavel calls are here: the connector runs the elFinder client-server protocol's
// commands the media library page sends (open, upload, mkdir, rename, rm, paste) against the driver's
// folders and answers in the protocol's JSON; thumbnails, served through the media library controller's
// own route, are made with SixLabors.ImageSharp 2.1.13.

using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using elFinder.NetCore.Drivers.FileSystem;

namespace elFinder.NetCore;

/// <summary>The elFinder connector over one driver.</summary>
public class Connector
{
    /// <summary>Thumbnails are kept in this folder of each volume's root; names starting with '.' are never listed.</summary>
    private const string ThumbnailFolder = ".tmb";

    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    private readonly FileSystemDriver driver;

    public Connector(FileSystemDriver driver)
    {
        ArgumentNullException.ThrowIfNull(driver);
        this.driver = driver;
    }

    /// <summary>How MIME types are worked out; this stand-in reads them from the file extension either way.</summary>
    public MimeDetectOption MimeDetect { get; set; }

    /// <summary>
    /// Runs the command the request names ("cmd", read from the query and the form) and answers in the
    /// protocol's JSON. A failure is answered as <c>{"error": [key, args...]}</c>.
    /// </summary>
    public async Task<IActionResult> ProcessAsync(HttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var form = request.HasFormContentType ? await request.ReadFormAsync().ConfigureAwait(false) : null;
        List<string> Values(string key) => new[] { key, key + "[]" }
            .SelectMany(name => request.Query[name].Concat(form is null ? [] : form[name]))
            .Where(value => !string.IsNullOrEmpty(value)).Select(value => value!).ToList();
        string? Value(string key) => Values(key).FirstOrDefault();

        try
        {
            return Value("cmd") switch
            {
                "open" => await OpenAsync(Value("target"), Value("init") == "1", Value("tree") == "1").ConfigureAwait(false),
                "upload" => await UploadAsync(await DirectoryAsync(Value("target")).ConfigureAwait(false), Values("upload_path"), form?.Files ?? new FormFileCollection()).ConfigureAwait(false),
                "mkdir" => await MkdirAsync(await DirectoryAsync(Value("target")).ConfigureAwait(false), Value("name")).ConfigureAwait(false),
                "rename" => await RenameAsync(Value("target"), Value("name")).ConfigureAwait(false),
                "rm" => await RemoveAsync(Values("targets")).ConfigureAwait(false),
                "paste" => await PasteAsync(await DirectoryAsync(Value("dst")).ConfigureAwait(false), Values("targets"), Value("cut") == "1").ConfigureAwait(false),
                _ => Error("errUnknownCmd"),
            };
        }
        catch (ElFinderException failure)
        {
            return Error(failure.Error);
        }
    }

    /// <summary>The thumbnail of the image file a hash names (made on first request), or 404.</summary>
    public async Task<IActionResult> GetThumbnailAsync(string hash)
    {
        var path = await TryParseAsync(hash).ConfigureAwait(false);
        if (path is null || path.IsDirectory || !IsImage(path.File.Name))
        {
            return new NotFoundResult();
        }

        return new PhysicalFileResult(await ThumbnailAsync(path).ConfigureAwait(false), "image/png");
    }

    private async Task<IActionResult> OpenAsync(string? target, bool init, bool tree)
    {
        if (driver.Roots.Count == 0)
        {
            return Error("errOpen");
        }

        // At start the client may name no folder, or one that is gone: the first volume opens instead.
        var cwd = await TryParseAsync(target).ConfigureAwait(false);
        if (cwd is null || !cwd.IsDirectory)
        {
            if (!init)
            {
                return Error("errOpen");
            }

            cwd = await driver.ParsePathAsync(driver.GetHash(driver.Roots[0], string.Empty)).ConfigureAwait(false);
        }

        var current = Entry(cwd);
        var files = new List<Dictionary<string, object>> { current };
        files.AddRange(Children(cwd));
        if (tree)
        {
            // The other volumes' roots, each openable from the page; an opened root's own entry is listed above already.
            foreach (var root in driver.Roots.Where(root => !(cwd.IsRoot && root == cwd.RootVolume)))
            {
                files.Add(Entry(await driver.ParsePathAsync(driver.GetHash(root, string.Empty)).ConfigureAwait(false)));
            }
        }

        var volume = cwd.RootVolume;
        return Json(new Dictionary<string, object>
        {
            ["cwd"] = current,
            ["files"] = files,
            ["options"] = new Dictionary<string, object>
            {
                ["path"] = cwd.IsRoot ? volume.Alias : volume.Alias + "/" + cwd.RelativePath,
                ["tmbUrl"] = volume.ThumbnailUrl,
            },
        });
    }

    private async Task<IActionResult> UploadAsync(FullPath target, List<string> uploadPaths, IFormFileCollection files)
    {
        if (files.Count == 0)
        {
            return Error("errUploadNoFiles");
        }

        var added = new List<Dictionary<string, object>>();
        var warnings = new List<string>();
        for (var index = 0; index < files.Count; index++)
        {
            var file = files[index];
            var folder = index < uploadPaths.Count ? await DirectoryAsync(uploadPaths[index]).ConfigureAwait(false) : target;
            var volume = folder.RootVolume;
            var name = Path.GetFileName(file.FileName.Replace('\\', '/'));
            var refusal = volume.IsReadOnly ? "errPerm"
                : !IsValidName(name) ? "errInvName"
                : !UploadAllowed(volume, MimeOf(name)) ? "errUploadMime"
                : volume.MaxUploadSize is int max && file.Length > max ? "errUploadFileSize"
                : null;
            var destination = Path.Combine(folder.Directory.FullName, name);
            refusal ??= Directory.Exists(destination) ? "errExists"
                : File.Exists(destination) && volume.IsLocked ? "errLocked"
                : null;
            if (refusal is not null)
            {
                warnings.AddRange([refusal, name]);
                continue;
            }

            // An upload under a name in use replaces that file.
            await using (var stream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await file.CopyToAsync(stream).ConfigureAwait(false);
            }

            added.Add(Entry(await ChildAsync(folder, name).ConfigureAwait(false)));
        }

        if (added.Count == 0)
        {
            return Error([.. warnings]);
        }

        return warnings.Count == 0 ? Json(new { added }) : Json(new { added, warning = warnings });
    }

    private async Task<IActionResult> MkdirAsync(FullPath target, string? name)
    {
        Writable(target);
        if (!IsValidName(name))
        {
            return Error("errInvName");
        }

        var full = Path.Combine(target.Directory.FullName, name!);
        if (Path.Exists(full))
        {
            return Error("errExists", name!);
        }

        Directory.CreateDirectory(full);
        return Json(new { added = new[] { Entry(await ChildAsync(target, name!).ConfigureAwait(false)) } });
    }

    private async Task<IActionResult> RenameAsync(string? target, string? name)
    {
        var path = await ParseAsync(target).ConfigureAwait(false);
        Changeable(path);
        if (!IsValidName(name))
        {
            return Error("errInvName");
        }

        var parent = await driver.ParsePathAsync(driver.GetHash(path.RootVolume, Parent(path.RelativePath))).ConfigureAwait(false);
        var full = Path.Combine(parent.Directory.FullName, name!);
        if (Path.Exists(full))
        {
            return Error("errExists", name!);
        }

        if (path.IsDirectory)
        {
            Directory.Move(path.Directory.FullName, full);
        }
        else
        {
            File.Move(path.File.FullName, full);
        }

        return Json(new { added = new[] { Entry(await ChildAsync(parent, name!).ConfigureAwait(false)) }, removed = new[] { target } });
    }

    private async Task<IActionResult> RemoveAsync(List<string> targets)
    {
        var paths = new List<FullPath>();
        foreach (var target in targets)
        {
            var path = await ParseAsync(target).ConfigureAwait(false);
            Changeable(path);
            paths.Add(path);
        }

        foreach (var path in paths)
        {
            if (path.IsDirectory)
            {
                path.Directory.Delete(recursive: true);
            }
            else
            {
                path.File.Delete();
            }
        }

        return Json(new { removed = targets });
    }

    private async Task<IActionResult> PasteAsync(FullPath destination, List<string> targets, bool cut)
    {
        Writable(destination);
        var sources = new List<FullPath>();
        foreach (var target in targets)
        {
            var source = await ParseAsync(target).ConfigureAwait(false);
            if (cut)
            {
                Changeable(source);
            }

            // A folder is never pasted into itself or below itself.
            var into = destination.Directory.FullName + Path.DirectorySeparatorChar;
            if (source.IsDirectory && into.StartsWith(source.Directory.FullName + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return Error("errCopyInItself", source.Directory.Name);
            }

            sources.Add(source);
        }

        var added = new List<Dictionary<string, object>>();
        var removed = new List<string>();
        foreach (var source in sources)
        {
            var name = source.IsDirectory ? source.Directory.Name : source.File.Name;
            var full = Path.Combine(destination.Directory.FullName, name);
            var from = source.IsDirectory ? source.Directory.FullName : source.File.FullName;
            if (string.Equals(full, from, StringComparison.Ordinal))
            {
                if (!cut)
                {
                    return Error("errExists", name);
                }

                continue;
            }

            // A pasted entry replaces one of its name, as uploads do, unless the destination's volume is locked.
            if (Path.Exists(full))
            {
                if (destination.RootVolume.IsLocked)
                {
                    return Error("errLocked", name);
                }

                removed.Add(driver.GetHash(destination.RootVolume, Join(destination.RelativePath, name)));
                if (Directory.Exists(full))
                {
                    Directory.Delete(full, recursive: true);
                }
                else
                {
                    File.Delete(full);
                }
            }

            if (source.IsDirectory)
            {
                if (cut)
                {
                    Directory.Move(from, full);
                }
                else
                {
                    CopyDirectory(from, full);
                }
            }
            else if (cut)
            {
                File.Move(from, full);
            }
            else
            {
                File.Copy(from, full);
            }

            if (cut)
            {
                removed.Add(driver.GetHash(source.RootVolume, source.RelativePath));
            }

            added.Add(Entry(await ChildAsync(destination, name).ConfigureAwait(false)));
        }

        return Json(new { added, removed });
    }

    /// <summary>
    /// Makes (once per file version) a PNG that fits the volume's thumbnail size and returns its path. The
    /// name comes from the file's path, size and write time, so a changed file gets a new thumbnail.
    /// </summary>
    private static async Task<string> ThumbnailAsync(FullPath path)
    {
        var volume = path.RootVolume;
        var key = $"{path.RelativePath}|{path.File.Length}|{path.File.LastWriteTimeUtc.Ticks}";
        var folder = Path.Combine(volume.RootDirectory, ThumbnailFolder);
        var thumbnail = Path.Combine(folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".png");
        if (File.Exists(thumbnail))
        {
            return thumbnail;
        }

        Directory.CreateDirectory(folder);
        var size = volume.ThumbnailSize ?? 48;
        using var image = await Image.LoadAsync(path.File.FullName).ConfigureAwait(false);
        // Images already within the size are kept as they are, never enlarged.
        if (image.Width > size || image.Height > size)
        {
            image.Mutate(context => context.Resize(new ResizeOptions { Mode = ResizeMode.Max, Size = new Size(size, size) }));
        }
        var temporary = thumbnail + "." + Guid.NewGuid().ToString("N");
        await image.SaveAsPngAsync(temporary).ConfigureAwait(false);
        File.Move(temporary, thumbnail, overwrite: true);
        return thumbnail;
    }

    /// <summary>The protocol's description of one file or folder.</summary>
    private Dictionary<string, object> Entry(FullPath path)
    {
        var volume = path.RootVolume;
        FileSystemInfo info = path.IsDirectory ? path.Directory : path.File;
        var entry = new Dictionary<string, object>
        {
            ["name"] = path.IsRoot ? (volume.Alias.Length > 0 ? volume.Alias : path.Directory.Name) : info.Name,
            ["hash"] = driver.GetHash(volume, path.RelativePath),
            ["mime"] = path.IsDirectory ? "directory" : MimeOf(info.Name),
            ["ts"] = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds(),
            ["write"] = volume.IsReadOnly ? 0 : 1,
            ["locked"] = volume.IsLocked || path.IsRoot ? 1 : 0,
        };
        if (path.IsRoot)
        {
            entry["isroot"] = 1;
        }
        else
        {
            entry["phash"] = driver.GetHash(volume, Parent(path.RelativePath));
        }

        if (!path.IsDirectory)
        {
            entry["url"] = Url(volume, path.RelativePath);
            if (IsImage(info.Name))
            {
                // Thumbnails are served by hash at the volume's thumbnail URL and made when first asked for.
                entry["tmb"] = entry["hash"];
            }
        }

        return entry;
    }

    private List<Dictionary<string, object>> Children(FullPath folder)
        => folder.Directory.EnumerateFileSystemInfos().Where(info => !info.Name.StartsWith('.'))
            .OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase)
            .Select(info => Entry(info is DirectoryInfo directory
                ? new FullPath(folder.RootVolume, directory, Join(folder.RelativePath, info.Name))
                : new FullPath(folder.RootVolume, (FileInfo)info, Join(folder.RelativePath, info.Name))))
            .ToList();

    private Task<FullPath> ChildAsync(FullPath folder, string name)
        => driver.ParsePathAsync(driver.GetHash(folder.RootVolume, Join(folder.RelativePath, name)));

    private async Task<FullPath?> TryParseAsync(string? hash)
    {
        if (string.IsNullOrEmpty(hash))
        {
            return null;
        }

        try
        {
            var path = await driver.ParsePathAsync(hash).ConfigureAwait(false);
            // Internal folders such as the thumbnails' are not the client's to address.
            return path.RelativePath.Split('/').Any(segment => segment.StartsWith('.')) ? null : path;
        }
        catch (Exception failure) when (failure is ArgumentException or FormatException or IOException)
        {
            return null;
        }
    }

    private async Task<FullPath> ParseAsync(string? hash)
        => await TryParseAsync(hash).ConfigureAwait(false) ?? throw new ElFinderException("errFileNotFound");

    private async Task<FullPath> DirectoryAsync(string? hash)
    {
        var path = await TryParseAsync(hash).ConfigureAwait(false);
        return path is { IsDirectory: true } ? path : throw new ElFinderException("errFolderNotFound");
    }

    private static void Writable(FullPath folder)
    {
        if (folder.RootVolume.IsReadOnly)
        {
            throw new ElFinderException("errPerm");
        }
    }

    /// <summary>Renaming, moving and removing need a writable volume that is not locked, and never touch the root.</summary>
    private static void Changeable(FullPath path)
    {
        Writable(path);
        if (path.IsRoot || path.RootVolume.IsLocked)
        {
            throw new ElFinderException("errLocked");
        }
    }

    /// <summary>
    /// Whether a MIME type may be uploaded: an entry matches its whole type ("image/png"), its group ("image")
    /// or "all". With "allow" first in the order a type must be allowed and not denied; otherwise it passes
    /// unless denied and not allowed.
    /// </summary>
    private static bool UploadAllowed(RootVolume volume, string mime)
    {
        bool Matches(IEnumerable<string> list) => list.Any(item => item == "all"
            || string.Equals(item, mime, StringComparison.OrdinalIgnoreCase)
            || mime.StartsWith(item + "/", StringComparison.OrdinalIgnoreCase));
        var allowed = Matches(volume.UploadAllow);
        var denied = Matches(volume.UploadDeny);
        return volume.UploadOrder.FirstOrDefault() == "allow" ? allowed && !denied : !denied || allowed;
    }

    private static bool IsValidName(string? name)
        => !string.IsNullOrWhiteSpace(name) && !name.StartsWith('.') && name.IndexOfAny(['/', '\\', '\0']) < 0
            && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    private static string MimeOf(string name)
        => ContentTypes.TryGetContentType(name, out var type) ? type : "application/octet-stream";

    private static bool IsImage(string name) => MimeOf(name) is "image/jpeg" or "image/png" or "image/gif" or "image/webp" or "image/bmp";

    private static string Url(RootVolume volume, string relativePath)
        => volume.Url + string.Join('/', relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));

    private static string Join(string folder, string name) => folder.Length == 0 ? name : folder + "/" + name;

    private static string Parent(string relativePath)
    {
        var slash = relativePath.LastIndexOf('/');
        return slash < 0 ? string.Empty : relativePath[..slash];
    }

    private static void CopyDirectory(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from))
        {
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }

        foreach (var folder in Directory.EnumerateDirectories(from))
        {
            CopyDirectory(folder, Path.Combine(to, Path.GetFileName(folder)));
        }
    }

    private static JsonResult Json(object value) => new(value);

    private static JsonResult Error(params string[] error) => new(new { error });

    /// <summary>A command's failure, carrying the protocol's error key and its arguments.</summary>
    private sealed class ElFinderException(params string[] error) : Exception(error[0])
    {
        public string[] Error { get; } = error;
    }
}
