/*
 * Caches thumbnail bitmaps for a source file on disk so they can be loaded again without being
 * regenerated. Save writes one BMP per index plus a JSON manifest into a folder named by a hash of
 * the file's identity and the thumbnail count. TryRead rebuilds that folder name, checks the
 * manifest against the file's current size and write time, and then loads every index.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MeltaVik.Services;

public static class ThumbnailCacheService
{
    private const int CacheVersion = 2;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    public static bool TryRead(string filePath, int count, out IReadOnlyList<CachedThumbnail> thumbnails)
    {
        thumbnails = Array.Empty<CachedThumbnail>();

        try
        {
            // If the file's size or write time has changed since saving, the hash differs and the
            // manifest lookup misses.
            var cacheDir = GetCacheDirectory(filePath, count);
            var manifestPath = Path.Combine(cacheDir, "manifest.json");
            if (!File.Exists(manifestPath))
            {
                return false;
            }

            var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestPath), JsonOptions);
            var info = new FileInfo(filePath);
            // The manifest checks repeat the key's fields, so a folder whose contents don't match
            // the current file is rejected.
            if (manifest is null ||
                manifest.Version != CacheVersion ||
                manifest.Count != count ||
                manifest.FileSizeBytes != info.Length ||
                manifest.LastWriteUtc != info.LastWriteTimeUtc)
            {
                return false;
            }

            var result = new List<CachedThumbnail>(count);
            // Success requires a file for every index from 0 to count-1, so a partly written cache
            // returns false.
            for (var index = 0; index < count; index++)
            {
                var path = Path.Combine(cacheDir, $"thumb-{index:D3}.bmp");
                if (!File.Exists(path))
                {
                    return false;
                }

                // The ratio is computed here from the index and count rather than stored. For
                // example, count 4 and index 1 give 1.5 / 4 = 0.375, and a single thumbnail sits
                // at 0.5.
                var ratio = count <= 1 ? 0.5 : (index + 0.5) / count;
                result.Add(new CachedThumbnail(index, ratio, File.ReadAllBytes(path)));
            }

            thumbnails = result;
            return true;
        }
        catch
        {
            thumbnails = Array.Empty<CachedThumbnail>();
            return false;
        }
    }

    public static void Save(string filePath, int count, IReadOnlyCollection<(int Index, double Ratio, byte[] Bytes)> thumbnails)
    {
        try
        {
            // An empty set returns early, before any folder or manifest is created.
            if (thumbnails.Count == 0)
            {
                return;
            }

            var cacheDir = GetCacheDirectory(filePath, count);
            Directory.CreateDirectory(cacheDir);

            foreach (var thumb in thumbnails)
            {
                // The D3 format pads the index to three digits, so index 7 becomes thumb-007.bmp,
                // matching the names TryRead expects.
                File.WriteAllBytes(Path.Combine(cacheDir, $"thumb-{thumb.Index:D3}.bmp"), thumb.Bytes);
            }

            var info = new FileInfo(filePath);
            var manifest = new Manifest(
                Path.GetFullPath(filePath),
                info.Length,
                info.LastWriteTimeUtc,
                count,
                CacheVersion);

            // The manifest is written after the images, and TryRead treats a missing manifest as a
            // cache miss.
            File.WriteAllText(Path.Combine(cacheDir, "manifest.json"), JsonSerializer.Serialize(manifest, JsonOptions));
        }
        catch
        {
            // Thumbnail caching is an optimization only. Ignore persistence failures.
        }
    }

    private static string GetCacheDirectory(string filePath, int count)
    {
        var info = new FileInfo(filePath);
        // Write time enters the key as ticks, and any change to path, size, time, count or version
        // produces a different folder.
        var key = $"{Path.GetFullPath(filePath)}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|{count}|{CacheVersion}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        return Path.Combine(AppPaths.ThumbnailCacheFolder, hash);
    }

    public sealed record CachedThumbnail(int Index, double Ratio, byte[] Bytes);

    private sealed record Manifest(string FilePath, long FileSizeBytes, DateTime LastWriteUtc, int Count, int Version);
}
