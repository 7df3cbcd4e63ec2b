/*
 * Checks local copies of three components against versions published by an HTTP API and downloads
 * replacements. VerifyObjectVersion first calls GetLatestVersion, which fetches a JSON document
 * and reads one field from its info object. The DLLs are compared by the MD5 hex digest of the
 * file on disk, and the bootstrapper by a version string the caller supplies. DownloadObject is
 * independent: it starts a file download and reports progress and completion through the handlers
 * it is given. Every endpoint is built from a base address read once from the UPDATER_API
 * environment variable, with a built-in default.
 */
using System;
using System.Net;
using System.Web.Helpers;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using System.Security.Cryptography;
using System.ComponentModel;

namespace Updater
{
    public enum SentinelObject
    {
        ObjectBootstrapper,
        ObjectClientDLL,
        ObjectInjectorDLL
    }

    public delegate void AutoUpdaterDownloadFinished(object sender, SentinelObject updateObject, AsyncCompletedEventArgs e);
    public delegate void AutoUpdaterDownloadProgressChanged(object sender, SentinelObject updateObject, DownloadProgressChangedEventArgs e);

    public class AutoUpdater
    {
        /// <summary>
        /// Evaluated once by the static initializer, so changing the environment variable after the
        /// class is first touched has no effect.
        /// </summary>
        private static readonly string ApiLink = Environment.GetEnvironmentVariable("UPDATER_API") ?? "https://sentinel-api.example";

        private static readonly string GetClientDLLVersionLink = ApiLink + "/version/dll";
        private static readonly string GetBootstrapperVersionLink = ApiLink + "/version/bootstrapper";

        private static readonly string DownloadBootstrapperLink = ApiLink + "/version/bootstrapper/download";
        private static readonly string DownloadInjectorDLLLink = ApiLink + "/version/bootstrapper/downloadInjector";
        private static readonly string DownloadClientDLLLink = ApiLink + "/version/dll/download";

        /// <summary>
        /// Relative paths resolve against the process's current working directory, not the
        /// executable's folder.
        /// </summary>
        public static readonly string ClientDLLPath = @"bin\sentinel.dll";
        public static readonly string BootstrapperNewPath = @"Sentinel_new.exe";
        public static readonly string InjectorDLLPath = @"bin\injector.dll";

        /// <summary>
        /// The injector and the bootstrapper share one endpoint and differ only in the field read.
        /// A null response or any status other than 200 ends in the "Failed to get version!"
        /// exception. An HttpRequestException is logged and rethrown as a plain Exception carrying
        /// only its message.
        /// </summary>
        private static async Task<string> GetLatestVersion(SentinelObject sentinelObject)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    HttpResponseMessage response = null;
                    switch (sentinelObject)
                    {
                        case SentinelObject.ObjectBootstrapper:
                        case SentinelObject.ObjectInjectorDLL:
                            response = await client.GetAsync(GetBootstrapperVersionLink);
                            break;
                        case SentinelObject.ObjectClientDLL:
                            response = await client.GetAsync(GetClientDLLVersionLink);
                            break;
                    }

                    if (response != null && response.StatusCode == HttpStatusCode.OK)
                    {
                        // Decode returns a dynamic object, so the member lookups below are
                        // resolved only at run time.
                        var result = Json.Decode(await response.Content.ReadAsStringAsync());
                        var info = result.info;

                        string version = "";

                        switch (sentinelObject)
                        {
                            case SentinelObject.ObjectInjectorDLL:
                                version = info.injectorVersion;
                                break;

                            case SentinelObject.ObjectBootstrapper:
                                // For example, major 1, minor 4 and patch 0 give "1.4.0".
                                version = info.bootstrapperVersion.major + "." + info.bootstrapperVersion.minor + "." + info.bootstrapperVersion.patch;
                                break;

                            case SentinelObject.ObjectClientDLL:
                                // This value is later compared exactly against an uppercase hex
                                // MD5 digest, so it must arrive in that same form.
                                version = info.hash;
                                break;
                        }

                        return version;
                    }
                }
            }
            catch (HttpRequestException e)
            {
                Console.WriteLine("\nException Caught!");
                Console.WriteLine("Message :{0} ", e.Message);
                throw new Exception(e.Message);
            }

            throw new Exception("Failed to get version!");
        }

        /// <summary>
        /// Returns without waiting for the transfer, and results arrive later through the handlers.
        /// An enum value outside the three cases starts nothing, so neither handler fires.
        /// </summary>
        public static void DownloadObject(SentinelObject sentinelObject, AsyncCompletedEventHandler DownloadFinished, DownloadProgressChangedEventHandler ProgressChanged)
        {
            using (var client = new WebClient())
            {
                client.DownloadProgressChanged += ProgressChanged;
                client.DownloadFileCompleted += DownloadFinished;
                switch (sentinelObject)
                {
                    case SentinelObject.ObjectClientDLL:
                        client.DownloadFileAsync(new Uri(DownloadClientDLLLink), ClientDLLPath);
                        break;
                    case SentinelObject.ObjectBootstrapper:
                        // The new bootstrapper is written to its own file name, and nothing here
                        // swaps it with the running one.
                        client.DownloadFileAsync(new Uri(DownloadBootstrapperLink), BootstrapperNewPath);
                        break;
                    case SentinelObject.ObjectInjectorDLL:
                        client.DownloadFileAsync(new Uri(DownloadInjectorDLLLink), InjectorDLLPath);
                        break;
                }
            }
        }

        /// <summary>
        /// The version is fetched before any local check, so a network failure throws even when the
        /// local file is missing.
        /// </summary>
        public static async Task<bool> VerifyObjectVersion(SentinelObject sentinelObject, string bootstrapperVersion)
        {
            string latestVersion = await GetLatestVersion(sentinelObject);

            switch (sentinelObject)
            {
                case SentinelObject.ObjectClientDLL:
                case SentinelObject.ObjectInjectorDLL:
                    string filePath = sentinelObject == SentinelObject.ObjectInjectorDLL ? InjectorDLLPath : ClientDLLPath;

                    if (!File.Exists(filePath)) return false;

                    using (var md5 = MD5.Create())
                    {
                        using (FileStream fileStream = File.OpenRead(filePath))
                        {
                            // For example, digest bytes 0xAB 0x01 become "AB-01" from BitConverter
                            // and then "AB01".
                            string hash = BitConverter.ToString(md5.ComputeHash(fileStream)).Replace("-", "").ToUpper();

                            return latestVersion == hash;
                        }
                    }
                case SentinelObject.ObjectBootstrapper:
                    // An unknown local version counts as out of date.
                    if (bootstrapperVersion == null) return false;
                    return bootstrapperVersion == latestVersion;
            }

            // Reached only for enum values outside the three named members.
            return false;
        }
    }
}
