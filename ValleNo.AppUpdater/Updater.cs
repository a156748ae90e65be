/*
 * Keeps a local runtime folder in step with a manifest published on a server. It reads the local
 * manifest JSON if one exists and downloads the server's copy. When the server build number is
 * higher, it wipes the runtime folder, downloads and extracts the named zip, deletes the zip and
 * saves the server manifest locally. Archive-derived paths pass a containment check, and failures
 * surface as AppUpdateFailedException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

using ICSharpCode.SharpZipLib.Zip;

using ValleNo.AppUpdater.Definitions;

using Newtonsoft.Json;

namespace ValleNo.AppUpdater
{
    public class Updater
    {
        private readonly string _manifestPath;
        private readonly string _runtimePath;
        private readonly string _manifestUrl;
        private readonly string _updateUrl;
        /// <summary>
        /// Static, so one client and its connections are shared by every Updater instance.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        public Updater(string manifestPath, string runtimePath, string manifestUrl, string updateUrl)
        {
            _manifestPath = manifestPath;
            _runtimePath = runtimePath;
            _manifestUrl = manifestUrl;
            _updateUrl = updateUrl;
        }

        public async Task<T> GetLatestVersion<T>() where T : IManifest
        {
            try
            {
                var currentManifest = default(T);

                if (File.Exists(_manifestPath)) 
                {
                    using (var sr = new StreamReader(_manifestPath))
                    {
                        currentManifest = JsonConvert.DeserializeObject<T>(await sr.ReadToEndAsync());
                    }
                }

                var serverManifest = JsonConvert.DeserializeObject<T>(await _httpClient.GetStringAsync(_manifestUrl));

                // A missing or null local manifest forces an update, while equal build numbers
                // keep the current install.
                var replace = currentManifest == null || currentManifest.BuildNumber < serverManifest.BuildNumber;

                if (replace)
                {
                    if (Directory.Exists(_runtimePath))
                        Directory.Delete(_runtimePath, true);

                    Directory.CreateDirectory(_runtimePath);

                    var localArchivePath = ResolveInside(_runtimePath, serverManifest.Archive);

                    using (var inStream = await _httpClient.GetStreamAsync($"{_updateUrl}{serverManifest.Archive}"))
                    using (var outStream = File.Create(localArchivePath))
                    {
                        await inStream.CopyToAsync(outStream);
                    }

                    // This is a static library setting, so it applies to every ZipFile opened
                    // afterwards in the process.
                    ZipConstants.DefaultCodePage = 0;

                    using (var zipFile = new ZipFile(localArchivePath))
                    {
                        foreach (ZipEntry zipEntry in zipFile)
                        {
                            // For "bin/lib/a.dll" the index is 7, so the folder "bin/lib" is
                            // created first, while names without a separator land directly in the
                            // runtime folder.
                            var index = zipEntry.Name.LastIndexOfAny(new char[] { '/', '\\' });
                            if (index > -1)
                            {
                                var dirtyFolder = ResolveInside(_runtimePath, zipEntry.Name.Substring(0, index));

                                if (!Directory.Exists(dirtyFolder))
                                    Directory.CreateDirectory(dirtyFolder);
                            }

                            // Directory entries need only the folder created above, so they
                            // produce no file.
                            if (zipEntry.IsDirectory)
                                continue;

                            using (var inStream = zipFile.GetInputStream(zipEntry))
                            using (var outStream = File.Create(ResolveInside(_runtimePath, zipEntry.Name)))
                            {
                                await inStream.CopyToAsync(outStream, 4096);
                            }
                        }
                    }

                    File.Delete(localArchivePath);

                    // The manifest is written only after extraction finishes, so an earlier
                    // failure leaves the old build number on disk and the next call tries again.
                    using (var fs = File.Create(_manifestPath))
                    using (var sw = new StreamWriter(fs))
                    {
                        sw.Write(JsonConvert.SerializeObject(serverManifest));
                    }

                    return serverManifest;
                }

                return currentManifest;
            }
            catch (Exception e)
            {
                // This also wraps the AppUpdateFailedException thrown by ResolveInside, which then
                // becomes the inner exception.
                throw new AppUpdateFailedException("There was an error updating the underlying app", e);
            }
        }

        private static string ResolveInside(string baseFolder, string relativePath)
        {
            // Rejects results outside baseFolder, e.g. base C:\app\rt with "..\x.dll" resolves to
            // C:\app\x.dll, which fails the prefix test.
            var root = Path.GetFullPath(baseFolder);
            // The trailing separator stops a sibling such as C:\app\rt2 from passing the prefix
            // test against C:\app\rt.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;

            var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new AppUpdateFailedException($"Path '{relativePath}' lies outside the runtime folder");

            return fullPath;
        }
    }
}
