/*
 * Models a version manifest and latest.json, parses them from JSON with validation, writes a
 * manifest back out, and maps its slash-separated relative paths onto local paths. Every path
 * passes through NormalizeRelative, which rejects anything that could leave the game folder. Every
 * entry's hash must be 64 lowercase hex digits, so later code can use both path and hash as file
 * names.
 */
using System;
using System.Collections.Generic;

namespace RalteVio.Launcher
{
    public sealed class ManifestEntry
    {
        /// <summary>Путь относительно папки игры, через «/».</summary>
        public string Path;
        public long Size;
        public string Sha256;
        /// <summary>Размер копии &lt;sha256&gt;.gz на сервере; 0 — сжатой копии нет.</summary>
        public long GzSize;
        /// <summary>Время изменения файла на диске (ticks UTC) — только в installed.json; 0 — не записано.</summary>
        public long MTime;
    }

    /// <summary>
    /// Манифест версии: какие файлы в ней есть. Тот же формат у .launcher/installed.json.
    /// </summary>
    public sealed class Manifest
    {
        public string Version;
        public string Exe;
        public string FilesUrl;
        public readonly List<ManifestEntry> Files = new List<ManifestEntry>();

        public static Manifest Parse(string json)
        {
            Dictionary<string, object> root = Json.ParseObject(json);
            Manifest m = new Manifest();
            m.Version = Json.GetString(root, "version");
            m.Exe = Json.GetString(root, "exe");
            m.FilesUrl = Json.GetString(root, "files_url");
            List<object> files = Json.GetArray(root, "files");
            // files is required; version, exe and files_url may be absent and stay null.
            if (files == null) throw new UpdateException("В манифесте нет списка файлов");
            foreach (object item in files)
            {
                Dictionary<string, object> o = item as Dictionary<string, object>;
                if (o == null) throw new UpdateException("Неверная запись в манифесте");
                ManifestEntry e = new ManifestEntry();
                e.Path = NormalizeRelative(Json.GetString(o, "path"));
                // A missing size defaults to -1, which the check below rejects; a fractional size
                // throws in GetLong.
                e.Size = Json.GetLong(o, "size", -1);
                // Hashes are lowercased before validation, so uppercase hex from the server is
                // accepted.
                e.Sha256 = (Json.GetString(o, "sha256") ?? string.Empty).ToLowerInvariant();
                e.GzSize = Json.GetLong(o, "gz_size", 0);
                e.MTime = Json.GetLong(o, "mtime", 0);
                // The hash names the blob in staging and on the server, so it must be a plain hash.
                if (e.Size < 0 || !Hashing.IsSha256(e.Sha256)) throw new UpdateException("Неверная запись в манифесте: " + e.Path);
                m.Files.Add(e);
            }
            return m;
        }

        public string ToJson(bool indented)
        {
            List<object> files = new List<object>();
            foreach (ManifestEntry e in Files)
            {
                OrderedJsonObject o = new OrderedJsonObject();
                o.Add("path", e.Path);
                o.Add("size", e.Size);
                o.Add("sha256", e.Sha256);
                // A zero gz_size or mtime is left out, matching the defaults Parse applies, so
                // parsing and rewriting keeps the same values.
                if (e.GzSize > 0) o.Add("gz_size", e.GzSize);
                if (e.MTime != 0) o.Add("mtime", e.MTime);
                files.Add(o);
            }
            OrderedJsonObject root = new OrderedJsonObject();
            root.Add("version", Version);
            // version and exe are written even when null, as JSON null.
            root.Add("exe", Exe);
            if (FilesUrl != null) root.Add("files_url", FilesUrl);
            root.Add("files", files);
            return Json.Write(root, indented);
        }

        /// <summary>Без учёта регистра, как в Windows.</summary>
        public ManifestEntry Find(string relativePath)
        {
            // The argument is normalized too, so "Data\A.pak" finds "data/a.pak"; a path that
            // NormalizeRelative rejects throws here instead of returning null. The first match
            // wins, and no match gives null.
            string p = NormalizeRelative(relativePath);
            return Files.Find(delegate(ManifestEntry e) { return string.Equals(e.Path, p, StringComparison.OrdinalIgnoreCase); });
        }

        public static string ToLocal(string root, string relativePath)
        {
            // Normalizing first keeps Combine from receiving a rooted path, which would discard
            // root. E.g. root C:\Game with "data/a.pak" gives C:\Game\data\a.pak.
            return System.IO.Path.Combine(root, NormalizeRelative(relativePath).Replace('/', System.IO.Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// «data\a.pak», «./data//a.pak» → «data/a.pak». Путь, уходящий из папки игры
        /// (абсолютный, с диском, с «..»), — UpdateException.
        /// </summary>
        public static string NormalizeRelative(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new UpdateException("Пустой путь в манифесте");
            string p = path.Replace('\\', '/');
            // Any colon is refused, which covers drive letters and also names such as a.pak:x;
            // after the backslash swap, \\server paths start with / and are refused too.
            if (p.StartsWith("/", StringComparison.Ordinal) || p.IndexOf(':') >= 0)
                throw new UpdateException("Путь вне папки игры: " + path);
            List<string> parts = new List<string>();
            foreach (string part in p.Split('/'))
            {
                // Empty segments from doubled or trailing slashes, and "." segments, are dropped:
                // ./data//a.pak becomes data and a.pak.
                if (part.Length == 0 || part == ".") continue;
                if (part == "..") throw new UpdateException("Путь вне папки игры: " + path);
                parts.Add(part);
            }
            // A path made only of slashes and dots, such as ./, leaves no segments.
            if (parts.Count == 0) throw new UpdateException("Пустой путь в манифесте");
            return string.Join("/", parts);
        }
    }

    /// <summary>latest.json: какая версия последняя и где её манифест.</summary>
    public sealed class LatestInfo
    {
        public string Version;
        public Uri Manifest;
        public Uri Installer;
        public string MinLauncher;
        public string LauncherVersion;

        public static LatestInfo Parse(string json, Uri latestUrl)
        {
            Dictionary<string, object> root = Json.ParseObject(json);
            LatestInfo r = new LatestInfo();
            r.Version = Json.GetString(root, "version");
            // The version must pass SemVer.IsValid; a missing version is reported as (нет).
            if (!SemVer.IsValid(r.Version)) throw new UpdateException("В latest.json неверная версия: " + (r.Version ?? "(нет)"));
            // A null result from Net.Resolve is rejected for the manifest, while a null installer
            // is kept as no installer.
            r.Manifest = Net.Resolve(latestUrl, Json.GetString(root, "manifest"));
            if (r.Manifest == null) throw new UpdateException("В latest.json нет адреса манифеста");
            r.Installer = Net.Resolve(latestUrl, Json.GetString(root, "installer"));
            r.MinLauncher = Json.GetString(root, "min_launcher");
            // min_launcher and launcher are stored as read, without validation here.
            r.LauncherVersion = Json.GetString(root, "launcher");
            return r;
        }
    }
}
