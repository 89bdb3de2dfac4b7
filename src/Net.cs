/*
 * Performs the launcher's HTTP(S) GETs and downloads, and turns their failures into
 * UpdateException messages fit for a user. Create builds every request and rejects plain HTTP
 * except to loopback. After redirects, CheckFinalUri repeats the scheme check and keeps the final
 * host on the origin host or the fixed domain, all before the body is read. GetString reads small
 * capped text replies, while DownloadFile writes a file, hashes it with SHA-256 as it streams, and
 * can continue a partial file with a Range request. Main calls ConfigureTls before the first
 * request.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace RalteVio.Launcher
{
    /// <summary>
    /// Ошибка, которую можно честно показать человеку одной фразой.
    /// </summary>
    public class UpdateException : Exception
    {
        /// <summary>
        /// The message is meant to be shown to the user as is; BadDataException and
        /// HttpStatusException derive from this class, so one catch handles all three.
        /// </summary>
        public UpdateException(string message) : base(message) { }
        public UpdateException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Файл скачался, но не тот: размер/hash не сошлись.</summary>
    public sealed class BadDataException : UpdateException
    {
        public BadDataException(string message) : base(message) { }
    }

    public sealed class HttpStatusException : UpdateException
    {
        /// <summary>
        /// The HTTP status code of the failed reply, so callers can tell, say, 404 from 503.
        /// </summary>
        public readonly int Status;

        public HttpStatusException(string message, int status, Exception inner)
            : base(message, inner)
        {
            Status = status;
        }
    }

    /// <summary>
    /// HTTP(S) поверх HttpWebRequest: таймауты, внятные причины обрыва,
    /// проверка итогового хоста после редиректов, хвостовая проверка размера.
    /// </summary>
    public static class Net
    {
        /// <summary>
        /// Timeout covers getting the response and ReadWriteTimeout covers each stream read, both
        /// in milliseconds; because they are static, a change applies to later requests.
        /// </summary>
        public static int ConnectTimeoutMs = 20000;
        public static int ReadTimeoutMs = 30000;

        public static void ConfigureTls()
        {
            try
            {
                SecurityProtocolType p = ServicePointManager.SecurityProtocol;
                // A value of 0 means the system's default protocol choice and is left alone; an
                // explicit set gets TLS 1.2 added rather than replaced.
                if (p != 0) ServicePointManager.SecurityProtocol = p | SecurityProtocolType.Tls12;
            }
            catch (Exception ex)
            {
                Log.Warn("TLS: " + ex.Message);
                // If the combined value is rejected, TLS 1.2 alone is tried, and a failure there
                // is ignored as well.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch (Exception) { }
            }
            // Raises the per-host connection limit to at least 8 without lowering a higher value,
            // and stops sending Expect: 100-continue.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 8);
            ServicePointManager.Expect100Continue = false;
        }

        public static Uri CheckUrl(Uri uri)
        {
            if (uri == null) throw new UpdateException("Пустой адрес");
            // HTTPS is always accepted; plain HTTP is accepted only for a loopback address or
            // localhost, and anything else throws.
            if (uri.Scheme == Uri.UriSchemeHttps) return uri;
            if (uri.Scheme == Uri.UriSchemeHttp && (uri.IsLoopback || uri.Host == "localhost")) return uri;
            throw new UpdateException("Небезопасный адрес обновления: " + uri);
        }

        public static Uri Resolve(Uri baseUri, string relativeOrAbsolute)
        {
            // An empty reference yields null rather than an error.
            if (string.IsNullOrEmpty(relativeOrAbsolute)) return null;
            Uri result;
            // Absolute HTTP(S) references are used as they are; anything else is resolved against
            // baseUri, and both results pass the scheme and site checks.
            if (Uri.TryCreate(relativeOrAbsolute, UriKind.Absolute, out result)
                && (result.Scheme == Uri.UriSchemeHttp || result.Scheme == Uri.UriSchemeHttps))
            {
                return CheckSameSite(baseUri, CheckUrl(result));
            }
            if (!Uri.TryCreate(baseUri, relativeOrAbsolute, out result))
                throw new UpdateException("Неверный адрес: " + relativeOrAbsolute);
            return CheckSameSite(baseUri, CheckUrl(result));
        }

        /// <summary>Тот же сайт: raltevio.online и любой его поддомен.</summary>
        public static Uri CheckSameSite(Uri origin, Uri target)
        {
            // A missing origin or target skips the check and returns target unchanged.
            if (origin == null || target == null) return target;
            if (string.Equals(origin.Host, target.Host, StringComparison.OrdinalIgnoreCase)) return target;
            if (IsOurHost(target.Host)) return target;
            throw new UpdateException("Адрес обновления вне raltevio.online: " + target.Host);
        }

        private static bool IsOurHost(string host)
        {
            // Removes a trailing dot from a fully qualified name so "raltevio.online." matches. A
            // suffix match on ".raltevio.online" stops hosts like "evilraltevio.online" from
            // matching.
            string h = (host ?? string.Empty).TrimEnd('.').ToLowerInvariant();
            return h == "raltevio.online" || h.EndsWith(".raltevio.online", StringComparison.Ordinal);
        }

        /// <summary>Final host проверяется до тела.</summary>
        private static void CheckFinalUri(Uri requested, HttpWebResponse response)
        {
            Uri final = response.ResponseUri;
            // The checks run only when a redirect changed the address, since Create already
            // checked the requested URI.
            if (final == null || final == requested) return;
            CheckSameSite(requested, CheckUrl(final));
        }

        private static HttpWebRequest Create(Uri uri)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(CheckUrl(uri));
            r.Method = "GET";
            r.UserAgent = LauncherInfo.UserAgent;
            r.Timeout = ConnectTimeoutMs;
            r.ReadWriteTimeout = ReadTimeoutMs;
            r.AllowAutoRedirect = true;
            r.KeepAlive = true;
            // Without automatic decompression, the bytes counted and hashed are exactly the ones
            // the server sent.
            r.AutomaticDecompression = DecompressionMethods.None;
            // Cache-Control: no-cache asks intermediate caches to revalidate with the server
            // instead of answering from a stored copy.
            r.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return r;
        }

        /// <summary>Короткий текстовый ответ (latest.json). Не больше maxBytes.</summary>
        public static string GetString(Uri uri, int maxBytes)
        {
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)Create(uri).GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    // Runs before the body is read, so a redirect to a foreign host fails without
                    // downloading anything.
                    CheckFinalUri(uri, response);
                    byte[] buf = new byte[16384];
                    int n;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        ms.Write(buf, 0, n);
                        // The limit is checked after each write, so up to maxBytes plus one 16 KB
                        // buffer is held before the throw; with maxBytes 1000, a first read of
                        // 16384 bytes already fails.
                        if (ms.Length > maxBytes) throw new UpdateException("Слишком большой ответ: " + uri);
                    }
                    return new UTF8Encoding(false).GetString(ms.ToArray());
                }
            }
            catch (UpdateException)
            {
                // Errors from the size and host checks pass out unchanged instead of being
                // reworded.
                throw;
            }
            catch (WebException ex)
            {
                // The error response is closed once described, so its connection is released.
                using (ex.Response) throw new UpdateException(Describe(ex), ex);
            }
            catch (IOException ex)
            {
                // A connection that breaks during reading surfaces as IOException and is reworded
                // here.
                throw new UpdateException("Обрыв связи: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Скачивает файл в destPath (полный путь), считает его размер и sha256 на лету.
        /// expectedSize &lt; 0 — размер неизвестен, проверка только по hash.
        /// </summary>
        public static string DownloadFile(Uri uri, string destPath, long expectedSize,
            Action<long> progress, Func<bool> cancel)
        {
            return DownloadFile(uri, destPath, expectedSize, progress, cancel, null);
        }

        /// <summary>
        /// resumed — если не null и destPath уже есть, загрузка продолжается
        /// с его длины (HTTP Range). Если сервер не ответил 206 с нужного места,
        /// файл пишется с нуля и resumed не вызывается.
        /// </summary>
        public static string DownloadFile(Uri uri, string destPath, long expectedSize,
            Action<long> progress, Func<bool> cancel, Action<long> resumed)
        {
            // offset is how many bytes of an earlier partial file to keep. It stays 0 unless
            // resumed is given, the expected size is known and positive, and destPath exists.
            long offset = 0;
            try
            {
                if (resumed != null && expectedSize > 0 && File.Exists(destPath))
                {
                    offset = new FileInfo(destPath).Length;
                    if (offset >= expectedSize)
                    {
                        // продолжать нечего — файл качается заново
                        File.Delete(destPath);
                        offset = 0;
                    }
                }
            }
            catch (IOException) { offset = 0; }
            catch (UnauthorizedAccessException) { offset = 0; }
            try
            {
                HttpWebRequest request = Create(uri);
                // AddRange(offset) asks for everything from offset to the end; for a 1048576-byte
                // partial file, that is the header Range: bytes=1048576-.
                if (offset > 0) request.AddRange(offset);
                HttpWebResponse response;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException webEx)
                {
                    if (offset > 0)
                    {
                        HttpWebResponse errorResponse = webEx.Response as HttpWebResponse;
                        // A 416 reply means the server rejects the requested start. The partial
                        // file is then deleted and the call repeats, and the repeat finds no
                        // partial file and asks for the whole file.
                        if (errorResponse != null && errorResponse.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                        {
                            errorResponse.Close();
                            Log.Warn("range not satisfiable for " + uri + " — restarting file");
                            TryDeleteFile(destPath);
                            return DownloadFile(uri, destPath, expectedSize, progress, cancel, resumed);
                        }
                    }
                    // Every other failure goes to the outer WebException handler below.
                    throw;
                }
                using (HttpWebResponse resp = response)
                using (Stream stream = resp.GetResponseStream())
                using (SHA256 sha = Hashing.Create())
                {
                    CheckFinalUri(uri, resp);
                    // The partial file is continued only when the server answered 206 and
                    // Content-Range starts exactly at offset. A 200, or a range from another byte,
                    // means the reply holds the whole file, and FileMode.Create below writes it
                    // over the old bytes.
                    bool continuing = offset > 0 && resp.StatusCode == HttpStatusCode.PartialContent && RangeStartsAt(resp, offset);
                    if (offset > 0 && !continuing)
                    {
                        Log.Info("server ignored range for " + uri + " (" + (int)resp.StatusCode + ") — full download");
                    }
                    byte[] buf = new byte[64 * 1024];
                    long got = 0;
                    if (continuing)
                    {
                        // The kept prefix is hashed first, so the final SHA-256 covers the whole
                        // file and not just the new part.
                        using (FileStream part = new FileStream(destPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
                        {
                            int r;
                            while (got < offset && (r = part.Read(buf, 0, (int)Math.Min(buf.Length, offset - got))) > 0)
                            {
                                sha.TransformBlock(buf, 0, r, null, 0);
                                got += r;
                            }
                        }
                        // Fewer bytes than offset means the file shrank after its length was
                        // taken.
                        if (got != offset) throw new BadDataException("остаток прошлой загрузки повреждён");
                        Log.Info("resume " + uri + " from " + offset + " bytes");
                        // resumed learns how many bytes were already present; progress below
                        // reports only the new ones.
                        if (resumed != null) resumed(offset);
                    }
                    using (FileStream file = new FileStream(destPath,
                        continuing ? FileMode.Append : FileMode.Create,
                        FileAccess.Write, FileShare.None, 64 * 1024))
                    {
                        int n;
                        while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Cancellation is checked once per chunk, before that chunk is
                            // written.
                            if (cancel != null && cancel()) throw new OperationCanceledException();
                            file.Write(buf, 0, n);
                            sha.TransformBlock(buf, 0, n, null, 0);
                            got += n;
                            // An oversize file fails as soon as it passes the limit, not after the
                            // whole stream; a negative expectedSize turns off both size checks.
                            if (expectedSize >= 0 && got > expectedSize)
                                throw new BadDataException("Файл больше ожидаемого");
                            // progress receives the size of each chunk, not a running total.
                            if (progress != null) progress(n);
                        }
                        sha.TransformFinalBlock(buf, 0, 0);
                        // A short body fails here, for example 900 of 1000 bytes when the
                        // connection closed early; the partial file is left on disk.
                        if (expectedSize >= 0 && got != expectedSize)
                            throw new UpdateException("Файл скачался не полностью (" + got + " из " + expectedSize + " байт)");
                        // Flush(true) also asks the operating system to write its buffers to disk
                        // before the hash is returned.
                        file.Flush(true);
                    }
                    return Hashing.ToHex(sha.Hash);
                }
            }
            catch (UpdateException)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes out as is, so callers can tell it apart from a failure.
                throw;
            }
            catch (WebException ex)
            {
                // The error response is closed once its status is read, so its connection is
                // released.
                using (ex.Response)
                {
                    HttpWebResponse resp = ex.Response as HttpWebResponse;
                    // An HTTP error reply keeps its status in HttpStatusException. Timeouts and
                    // DNS or TLS failures have no response and become a plain UpdateException.
                    if (resp != null) throw new HttpStatusException(Describe(ex), (int)resp.StatusCode, ex);
                    throw new UpdateException(Describe(ex), ex);
                }
            }
            catch (IOException ex)
            {
                throw new UpdateException("Обрыв связи или ошибка диска: " + ex.Message, ex);
            }
        }

        private static bool RangeStartsAt(HttpWebResponse response, long offset)
        {
            string cr = response.Headers[HttpResponseHeader.ContentRange];
            if (string.IsNullOrEmpty(cr)) return false;
            // For offset 4096, the header must begin with "bytes 4096-"; the comparison ignores
            // case.
            string prefix = "bytes " + offset.ToString(CultureInfo.InvariantCulture) + "-";
            return cr.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        private static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception) { }
        }

        public static string Describe(WebException e)
        {
            HttpWebResponse resp = e.Response as HttpWebResponse;
            // An HTTP status reply is reported as its code and reason text. Otherwise the
            // transport failure is named, and certificate or TLS errors get a hint to check the
            // clock.
            if (resp != null) return "Сервер ответил " + (int)resp.StatusCode + " " + resp.StatusDescription;
            switch (e.Status)
            {
                case WebExceptionStatus.NameResolutionFailure: return "Нет интернета (не найден сервер)";
                case WebExceptionStatus.ConnectFailure: return "Не удалось подключиться к серверу";
                case WebExceptionStatus.Timeout: return "Сервер не отвечает (таймаут)";
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return "Ошибка защищённого соединения (TLS): проверьте дату и время на компьютере";
                default: return "Ошибка сети: " + e.Message;
            }
        }

        public static void Sleep(int ms, Func<bool> cancel)
        {
            // Sleeps in slices of at most 100 ms and checks cancel before each one: 250 ms becomes
            // 100, 100 and 50. A zero or negative ms returns at once without checking.
            for (int i = ms; i > 0; i -= 100)
            {
                if (cancel != null && cancel()) throw new OperationCanceledException();
                System.Threading.Thread.Sleep(Math.Min(100, i));
            }
        }
    }
}
