/*
 * Converts paths between normal form and Windows extended-length (\\?\) form, lists files
 * recursively, builds output file names no longer than 255 characters, and formats durations and
 * sizes. LongPath adds the prefix only to full paths of 240 characters or more, and SafeNormalPath
 * removes it again. Callers pass LongPath results to file-system calls and get normal paths back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace MiViCo.Services;
public static class PathTools
{
    /// <summary>
    /// Returns null, whitespace-only or already-prefixed input unchanged; otherwise it resolves the
    /// input to a full path. For example, a 250-character \\server\share\… path becomes
    /// \\?\UNC\server\share\….
    /// </summary>
    public static string LongPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path;
        var full = Path.GetFullPath(SafeNormalPath(path));
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
            return full.Length < 240 ? full : @"\\?\UNC\" + full[2..];
        return full.Length < 240 ? full : @"\\?\" + full;
    }
    public static string SafeNormalPath(string path) =>
        path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase) ? @"\\" + path[8..] :
        path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase) ? path[4..] : path;
    public static string FullNormalPath(string path) => Path.GetFullPath(SafeNormalPath(path));
    public static bool FileExists(string path) => File.Exists(LongPath(path));
    public static bool DirectoryExists(string path) => Directory.Exists(LongPath(path));
    public static IEnumerable<string> EnumerateFilesRecursive(string folder)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, ReturnSpecialDirectories = false, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var file in Directory.EnumerateFiles(LongPath(folder), "*", options))
            yield return SafeNormalPath(file);
    }
    public static string BuildOutputFileName(string sourceFile, string suffix)
    {
        var baseName = Path.GetFileNameWithoutExtension(SafeNormalPath(sourceFile));
        var candidate = baseName + suffix;
        if (candidate.Length <= 255) return candidate;
        // Reached only for names over 255 characters. The first 8 hex digits of the SHA-256 of the
        // source file name keep truncated names that share a prefix apart.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFileName(sourceFile)))).Substring(0, 8);
        var marker = "~" + hash;
        // Example: a 10-character suffix and the 9-character marker leave 236 characters for the
        // base name; Max keeps at least one.
        var keep = Math.Max(1, 255 - suffix.Length - marker.Length);
        if (baseName.Length > keep) baseName = baseName.Substring(0, keep);
        return baseName + marker + suffix;
    }
    public static bool IsNetworkPath(string path) => SafeNormalPath(path).StartsWith(@"\\", StringComparison.Ordinal);
    public static string FormatSeconds(double seconds)
    {
        var s = (int)Math.Max(0, seconds);
        // Negative input counts as zero and fractions are cut off, so 3725.9 gives "01:02:05";
        // hours above 99 print with more digits.
        return $"{s / 3600:00}:{s % 3600 / 60:00}:{s % 60:00}";
    }
    public static string FormatMb(long bytes) => $"{bytes / 1048576.0:0.0} MB";
}
