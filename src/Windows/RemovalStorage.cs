/*
 * Checks and then deletes the installer's admin data under AdminConfiguration.DirectoryPath: two
 * driver cache trees, a settings file and a removal manifest. Clear runs Validate first, so any
 * layout Validate refuses throws before anything is deleted. Clear then reports true only when
 * none of these items remain.
 */
using Minetra.Core;
using System;
using System.IO;
using System.Linq;

namespace Minetra.Windows;

static class RemovalStorage
{
    static string Root => Path.GetFullPath(AdminConfiguration.DirectoryPath);
    static string[] Caches => new[] { "driver-cache", "driver-kx85-cache" }
        .Select(name => Path.GetFullPath(Path.Combine(Root, name))).ToArray();
    static string Settings => Path.GetFullPath(Path.Combine(Root, "printer-settings.json"));
    static string Manifest => Path.GetFullPath(Path.Combine(Root, "removal-files.json"));

    internal static void Validate()
    {
        // Each cache and the settings file must resolve to a direct child of Root, compared
        // case-insensitively; otherwise the call refuses with ComponentNotAllowed.
        if (Caches.Any(cache => !string.Equals(Path.GetDirectoryName(cache), Root, StringComparison.OrdinalIgnoreCase))
            || !string.Equals(Path.GetDirectoryName(Settings), Root, StringComparison.OrdinalIgnoreCase))
            throw new InstallerException(ErrorCode.ComponentNotAllowed);
        if (Directory.Exists(Root)) AdminConfiguration.EnsureProtected(Root);
        // A cache name taken by a plain file is refused, since the later steps expect directories
        // there.
        if (Caches.Any(File.Exists)) throw new InstallerException(ErrorCode.ComponentNotAllowed);
        int items = 0;
        void Visit(string directory, int depth)
        {
            // items counts each visited directory and each entry, so a subdirectory counts twice;
            // a cache holding three files reaches 4. Beyond depth 32 or 20000 items the walk
            // throws.
            if (depth > 32 || ++items > 20000) throw new InstallerException(ErrorCode.ComponentNotAllowed);
            AdminConfiguration.EnsureProtected(directory);
            foreach (var item in Directory.EnumerateFileSystemEntries(directory))
            {
                if (++items > 20000) throw new InstallerException(ErrorCode.ComponentNotAllowed);
                AdminConfiguration.EnsureProtected(item);
                if (Directory.Exists(item)) Visit(item, depth + 1);
            }
        }
        foreach (var cache in Caches) if (Directory.Exists(cache)) Visit(cache, 0);
        if (File.Exists(Settings)) AdminConfiguration.EnsureProtected(Settings);
        if (File.Exists(Manifest))
        {
            AdminConfiguration.EnsureProtected(Manifest);
            if (new FileInfo(Manifest).Length > 1024 * 1024)
                throw new InstallerException(ErrorCode.ComponentNotAllowed);
        }
        if (Directory.Exists(Manifest) || Directory.Exists(Settings))
            throw new InstallerException(ErrorCode.ComponentNotAllowed);
    }

    internal static bool Clear()
    {
        Validate();
        foreach (var cache in Caches)
            if (Directory.Exists(cache)) Directory.Delete(cache, true);
        if (File.Exists(Settings)) File.Delete(Settings);
        if (File.Exists(Manifest)) File.Delete(Manifest);
        // Root is removed only when nothing else is left inside it.
        if (Directory.Exists(Root) && !Directory.EnumerateFileSystemEntries(Root).Any())
            Directory.Delete(Root);
        return Caches.All(cache => !Directory.Exists(cache)) && !File.Exists(Settings) && !File.Exists(Manifest);
    }
}
