using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CosmixSetup
{
    //
    // Everything Setup fetches from the download server. A file is written to "<target>.part"
    // first and renamed only once its size and SHA256 are right, so a file under its real
    // name is always a whole one - and a part left by a dropped connection is picked up
    // where it stopped.
    //
    internal static class Download
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static Task<Manifest> Latest(CancellationToken cancel)
        {
            return Get(Release.LatestUrl, cancel);
        }

        public static async Task<Manifest> Manifest(string url, string version, CancellationToken cancel)
        {
            Manifest manifest = await Get(url, cancel).ConfigureAwait(false);
            if (manifest.Version != version)
                throw new SetupException(
                    "The download server sent the wrong list of files.",
                    "Try again later.",
                    url + " describes " + manifest.Version + ", not " + version);
            return manifest;
        }

        private static async Task<Manifest> Get(string url, CancellationToken cancel)
        {
            using (HttpResponseMessage response = await Send(url, 0, cancel).ConfigureAwait(false))
            using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                return Json.Read<Manifest>(stream);
        }

        //
        // "progress" gets the running total for this file, a resumed part included.
        //
        public static async Task File(Asset asset, string target, Action<long> progress, CancellationToken cancel)
        {
            string part = target + ".part";
            long have = System.IO.File.Exists(part) ? new FileInfo(part).Length : 0;
            if (have > asset.Size)
            {
                System.IO.File.Delete(part);
                have = 0;
            }

            progress(have);
            if (have < asset.Size)
            {
                using (HttpResponseMessage response = await Send(new Uri(new Uri(Release.Server), asset.Url).AbsoluteUri, have, cancel).ConfigureAwait(false))
                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    // A server that ignores the range sends the whole file again.
                    if (response.StatusCode != HttpStatusCode.PartialContent) have = 0;
                    using (FileStream output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                    {
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false)) > 0)
                        {
                            try
                            {
                                output.Write(buffer, 0, read);
                            }
                            catch (IOException err)
                            {
                                // The disk, not the connection: waiting won't help.
                                throw new SetupException("Cosmix couldn't save its download.",
                                    "Make some room on the drive, then press Retry.", err.ToString());
                            }
                            have += read;
                            progress(have);
                        }
                    }
                }
            }

            if (have != asset.Size || Files.Sha256Of(part, _ => { }, cancel) != asset.Sha256)
            {
                System.IO.File.Delete(part);
                throw new SetupException("A download was damaged on the way.",
                    "Press Retry to download it again.", asset.Url + " doesn't match its SHA256");
            }

            if (System.IO.File.Exists(target)) System.IO.File.Delete(target);
            System.IO.File.Move(part, target);
        }

        private static async Task<HttpResponseMessage> Send(string url, long from, CancellationToken cancel)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            if (from > 0) request.Headers.Range = new RangeHeaderValue(from, null);

            HttpResponseMessage response;
            try
            {
                response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
            }
            catch (TaskCanceledException) when (!cancel.IsCancellationRequested)
            {
                throw new TimeoutException("The download server didn't answer: " + url);
            }

            if (response.IsSuccessStatusCode) return response;
            response.Dispose();
            // The server's own trouble passes; anything else it says won't change by asking again.
            if ((int)response.StatusCode >= 500)
                throw new HttpRequestException((int)response.StatusCode + " " + response.ReasonPhrase + ": " + url);
            throw new SetupException("The download server refused a file.",
                "Try again later.", (int)response.StatusCode + " " + response.ReasonPhrase + ": " + url);
        }

        // There, of the right size and with the right SHA256.
        public static bool Have(Asset asset, string path)
        {
            return System.IO.File.Exists(path) && new FileInfo(path).Length == asset.Size
                && Files.Sha256Of(path, _ => { }, CancellationToken.None) == asset.Sha256;
        }

        // A dropped or refused connection, a time-out or the server's own trouble: worth
        // waiting for. A cancellation is not.
        public static bool IsTransient(Exception err)
        {
            return err is HttpRequestException || err is WebException || err is SocketException
                || err is TimeoutException || err is IOException;
        }
    }
}
