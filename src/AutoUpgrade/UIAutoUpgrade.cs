/*
 * Checks a downloaded catalog for newer versions of installed UI MFEs and installs them into the
 * local state folder. CheckUIAppFolderUpgradeAvailable recreates a temp folder, downloads the
 * catalog cab, checks its certificate and expands it, then hands off to IsUiUpgradeAvailable. That
 * method compares the catalog JSON with the installed version.json and filters by include and
 * exclude lists. It then downloads each chosen zip and calls ExtractFilesAndReplace, which unzips,
 * replaces the old folders and rewrites version.json. IsRevertRequired is the shared flag that
 * tells callers a copy step failed partway.
 */
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.Utilities.CabLib;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using Torritix.SupportAssist.Client.AppWire.Utility;

namespace Torritix.SupportAssist.Client.AppWire.AutoUpgrade
{
    public static class UIAutoUpgrade
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(UIAutoUpgrade));
        /// <summary>
        /// Used by both JSON reads so keys match regardless of case; the write in
        /// UpdateVersionInfoFile does not use these options.
        /// </summary>
        private static JsonSerializerOptions options = new JsonSerializerOptions()
        {
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// Returns false when the download, certificate check or cab expansion fails. Otherwise it
        /// returns whatever IsUiUpgradeAvailable gives. It starts from an empty temp folder so
        /// leftovers from an earlier run can't be picked up by the later *.cab and *.zip scans.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public static bool CheckUIAppFolderUpgradeAvailable(string localState, string saVersion)
        {
            // Cleared on each check so a revert flag from an earlier run does not carry over; only
            // ExtractFilesAndReplace sets it back to true.
            IsRevertRequired = false;
            var tmp = Path.Combine(Path.GetTempPath(), "SupportAssistAgent", "UI");
            if (Directory.Exists(tmp))
            {
                Directory.Delete(tmp, true);
            }

            _ = Directory.CreateDirectory(tmp);
            if (DownloadCatalogFromFTP(tmp))
            {
                // The && short-circuits, so the cab is only expanded after its certificate passes;
                // the expanded files land beside the cab in the same folder.
                if (ValidateFileCertificate(tmp) && Decompress(Path.Combine(tmp, UiConstants.CatalogCabFileName), tmp))
                {
                    return IsUiUpgradeAvailable(tmp, localState, saVersion);
                }
            }
            else
            {
                Logger.Error("Error while downloading catalog");
                return false;
            }

            return false;
        }

        private static bool ValidateFileCertificate(string tmp)
        {
            var file  = Directory.GetFiles(tmp, "*.cab").FirstOrDefault();
            var certificateUtility = new CertificateUtility();
            return certificateUtility.ValidateFileCertificate(file);
        }

        public static bool Decompress(string filePath, string decompressFilePath)
        {
            bool result = new CabExtractor(filePath).ExtractCabFilesWithPath(decompressFilePath);
            Logger.Info($"{filePath} Is cab file Extraction Successful : {result}");
            return result;
        }

        /// <summary>
        /// Returns false on any exception or failed download, and true when nothing needs upgrading
        /// or the install step succeeds. The finally block deletes tmp in every case, so the
        /// catalog and zips never outlive this call.
        /// </summary>
        public static bool IsUiUpgradeAvailable(string tmp, string localState, string saVersion)
        {
            try
            {
                Logger.Debug($"Getting installed MFE details for SA Version{saVersion}");
                var installedMfeDetails = GetInstalledMfeDetails(localState);
                Logger.Debug($"{installedMfeDetails.Count} MFEs installed");
                var catalogMfeDetails = GetMfeDetailsFromCatalog(tmp);
                Logger.Debug($"Total Catalog MFE count : {catalogMfeDetails.MfeDetails.Count}");

                //Check only availalble mfes and check which has higher version available
                var toBeUpdatedMfe = new List<MfeDetails>();
                // For each installed MFE, takes the first catalog entry with the same non-empty
                // name and a strictly higher version; equal or lower versions are skipped.
                foreach (var installedMfe in installedMfeDetails)
                {
                    var upgrade = catalogMfeDetails.MfeDetails.Where(catalogMfe => !string.IsNullOrEmpty(catalogMfe.MFEName) && !string.IsNullOrEmpty(installedMfe.MFEName)
                        && catalogMfe.MFEName == installedMfe.MFEName &&
                                                                   IsHigherVersionAvailable(new StringBuilder(installedMfe.MFEVersion), new StringBuilder(catalogMfe.MFEVersion))).FirstOrDefault();
                    if (upgrade != null)
                    {
                        toBeUpdatedMfe.Add(upgrade);
                        // Records where the installed copy lives so CopyAllMfe can delete that
                        // folder even when the catalog moves the MFE to a new RelativePath.
                        upgrade.ExistingLocation = installedMfe.RelativePath;
                    }
                }

                //Filter upgrades based on given condition
                var revertList = toBeUpdatedMfe.Where(a => a.ExcludeList.Contains("*") || a.ExcludeList.Contains(saVersion)).ToList();
                // Exclusion wins over inclusion: with saVersion "4.0", an entry whose ExcludeList
                // holds "4.0" is dropped even if its IncludeList holds "*", and "*" in ExcludeList
                // drops it for every version.
                toBeUpdatedMfe = toBeUpdatedMfe.Except(revertList).ToList();
                // Matching is plain string equality, so "4.0" does not match "4.0.0".
                var includeVersion = toBeUpdatedMfe.Where(a => a.IncludeList.Contains("*") || a.IncludeList.Contains(saVersion)).ToList();
                if (includeVersion.Count > 0)
                {
                    Logger.Info($"UI upgrade available {includeVersion.Count}");
                    //Download available MFEs
                    foreach (var downloadpath in includeVersion.Select(x => x.DownloadPath))
                    {
                        Logger.Debug($"Trying to download {downloadpath}");
                        // new Uri(base, relative) replaces the last segment of BaseUrl unless
                        // BaseUrl ends in '/'. Each zip is named after GetMfeName so its extracted
                        // folder can be matched to MFEName in CopyAllMfe. The first failed
                        // download returns before anything is extracted, leaving installed files
                        // untouched.
                        if (!DownloadFile(new Uri(new Uri(catalogMfeDetails.BaseUrl), downloadpath).ToString(), Path.Combine(tmp, GetMfeName(downloadpath) + ".zip")))
                        {
                            return false;
                        }
                    }
                    return ExtractFilesAndReplace(tmp, localState, includeVersion);
                }
                Logger.Info("No UI upgrade available");
                // True here means the check itself worked, not that an upgrade happened.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while checking UI upgrade{ex.Message}");
                return false;
            }
            finally
            {
                if (Directory.Exists(tmp))
                {
                    Directory.Delete(tmp, true);
                }
            }
        }

        /// <summary>
        /// Takes the last '/' segment and cuts at its last '-', e.g. "ui/app-shell-2.1.0.zip" gives
        /// "app-shell"; with no '-', pos is -1 and Substring throws ArgumentOutOfRangeException.
        /// </summary>
        public static string GetMfeName(string mfeName)
        {
            var name = mfeName.Split("/").Last();
            var pos = name.LastIndexOf('-');
            return name.Substring(0, pos);
        }

        public static bool IsHigherVersionAvailable(StringBuilder installedVersion, StringBuilder catalogVersion)
        {
            var installed = installedVersion.ToString();
            var candidate = catalogVersion.ToString();

            // Check if length of Version is less than 4
            while (installed.Split(".").Length < 4)
            {
                _ = installedVersion.Append(".0");
                installed = installedVersion.ToString();
            }

            while (candidate.Split(".").Length < 4)
            {
                _ = catalogVersion.Append(".0");
                candidate = catalogVersion.ToString();
            }

            string[] installedValues = installed.Split('.');
            string[] catalogValues = candidate.Split('.');

            // Strings are compared first, so "01" against "1" counts as different, and the integer
            // test then returns false without looking at later parts.
            if (!string.Equals(catalogValues[0], installedValues[0]))
            {
                return Convert.ToInt32(catalogValues[0]) > Convert.ToInt32(installedValues[0]);
            }
            else if (!string.Equals(catalogValues[1], installedValues[1]))
            {
                return Convert.ToInt32(catalogValues[1]) > Convert.ToInt32(installedValues[1]);
            }
            else if (!string.Equals(catalogValues[2], installedValues[2]))
            {
                return Convert.ToInt32(catalogValues[2]) > Convert.ToInt32(installedValues[2]);
            }
            else if (!string.Equals(catalogValues[3], installedValues[3]))
            {
                return Convert.ToInt32(catalogValues[3]) > Convert.ToInt32(installedValues[3]);
            }

            return false;
        }

        /// <summary>
        /// Catches everything and returns false, so a network or file error during the catalog
        /// download never reaches CheckUIAppFolderUpgradeAvailable.
        /// </summary>
        public static bool DownloadCatalogFromFTP(string tmp)
        {
            try
            {
                Logger.Info("Downloading catalog from FTP");
                return DownloadFile(Path.Combine(UiConstants.FtpServerPath, UiConstants.CatalogRelativePath), Path.Combine(tmp, UiConstants.CatalogCabFileName));
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while downloading catalog{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reads &lt;localState&gt;/&lt;AppFolderName&gt;/version.json; a missing file throws,
        /// which the callers' catch blocks turn into false.
        /// </summary>
        private static List<InstalledMfeDetails> GetInstalledMfeDetails(string localState)
        {
            return JsonSerializer.Deserialize<List<InstalledMfeDetails>>(
                File.ReadAllText(
                    Path.Combine(localState, AppServiceConstants.AppFolderName, UiConstants.VersionInfoFileName)), options);
        }

        /// <summary>
        /// Reads the catalog JSON left in tmp by the cab expansion, so it must run after
        /// Decompress.
        /// </summary>
        public static BaseMfeDetails GetMfeDetailsFromCatalog(string tmp)
        {
            return JsonSerializer.Deserialize<BaseMfeDetails>(
                File.ReadAllText(
                    Path.Combine(tmp, UiConstants.CatalogFileName)), options);
        }

        /// <summary>
        /// Set to true only when copying or the version.json update fails after unzipping, meaning
        /// local UI folders may be half replaced.
        /// </summary>
        public static bool IsRevertRequired { get; set; }

        /// <summary>
        /// Unzips each .zip in tmp into a sibling folder of the same base name, e.g.
        /// tmp/app-shell.zip into tmp/app-shell, which CopyAllMfe then walks.
        /// </summary>
        private static void ExtractAllFiles(string tmp)
        {
            foreach (var mfeToUpdate in Directory.GetFiles(tmp).Where(a => Path.GetExtension(a) == ".zip"))
            {
                Logger.Debug($"Trying to extract {mfeToUpdate} to {Path.Combine(tmp, Path.GetFileNameWithoutExtension(mfeToUpdate))} folder");
                var dirName = Path.GetFileNameWithoutExtension(mfeToUpdate);
                ZipFile.ExtractToDirectory(mfeToUpdate,
                     Path.Combine(tmp, dirName));
            }
        }

        /// <summary>
        /// For each folder in tmp, finds the upgrade entry whose MFEName equals the folder name,
        /// clears the old install and copies the new files to localState plus the catalog
        /// RelativePath.
        /// </summary>
        private static void CopyAllMfe(string tmp, string localState, List<MfeDetails> includeVersion)
        {
            foreach (var folderName in Directory.GetDirectories(tmp).Where(a => Path.GetExtension(a) != ".zip"))
            {
                var mfeDetails = includeVersion.FirstOrDefault(x => x.MFEName == Path.GetFileName(folderName));
                var destinationPath = Path.GetFullPath(Path.Combine(localState, mfeDetails?.RelativePath));
                var existingPath = Path.GetFullPath(Path.Combine(localState, mfeDetails.ExistingLocation));
                var existDirInfo = new DirectoryInfo(folderName);

                //Check for SiriusShell folder
                if (existDirInfo.Name.Equals(UiConstants.SiriusShellFolderName))
                {
                    CleanSiriusFolder(destinationPath);
                }
                else if (Directory.Exists(existingPath))
                {
                    Directory.Delete(existingPath, true);
                }

                Logger.Debug($"Copying {folderName} to {destinationPath}");
                Copy(folderName, destinationPath);
            }
        }

        /// <summary>
        /// Filters only the top level: every top-level file except version.json and every subfolder
        /// except cdn is removed, and cdn keeps all its contents. destinationPath must already
        /// exist or Directory.GetFiles throws.
        /// </summary>
        private static void CleanSiriusFolder(string destinationPath)
        {
            Logger.Debug("Cleaning SiriusShell folder");
            var files = Directory.GetFiles(destinationPath);
            foreach (var file in files)
            {
                if (Path.GetFileName(file) != UiConstants.VersionInfoFileName)
                {
                    File.Delete(file);
                }
            }
            var directories = Directory.GetDirectories(destinationPath);
            foreach (var directory in directories)
            {
                if (Path.GetFileName(directory) != UiConstants.cdn)
                {
                    Directory.Delete(directory, true);
                }
            }
        }

        /// <summary>
        /// An unzip failure returns false with installed files untouched, since extraction only
        /// writes to tmp. A failure while copying or writing version.json also sets
        /// IsRevertRequired, because local folders may already be partly overwritten.
        /// </summary>
        public static bool ExtractFilesAndReplace(string tmp, string localState, List<MfeDetails> includeVersion)
        {
            try
            {
                ExtractAllFiles(tmp);
                try
                {
                    CopyAllMfe(tmp, localState, includeVersion);
                    Logger.Debug("Updating version info file");
                    UpdateVersionInfoFile(localState, includeVersion);
                }
                catch (Exception)
                {
                    IsRevertRequired = true;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while extracting/replacing files{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Re-reads version.json, updates version and path on entries matched by name, and writes
        /// the whole list back; catalog entries with no installed match are not added. Serialize
        /// uses the JsonPropertyName keys, so GetInstalledMfeDetails can read the file back.
        /// </summary>
        private static void UpdateVersionInfoFile(string localState, List<MfeDetails> catalogueMfeDetails)
        {
            var installedMfeDetails = GetInstalledMfeDetails(localState);
            foreach (var catalogueMfeDetail in catalogueMfeDetails)
            {
                var matchedMfe = installedMfeDetails.FirstOrDefault(x => x.MFEName == catalogueMfeDetail.MFEName);
                if (matchedMfe != null)
                {
                    matchedMfe.MFEVersion = catalogueMfeDetail.MFEVersion;
                    matchedMfe.RelativePath = catalogueMfeDetail.RelativePath;
                }
            }
            File.WriteAllText(Path.Combine(localState, AppServiceConstants.AppFolderName, UiConstants.VersionInfoFileName), JsonSerializer.Serialize(installedMfeDetails));
            Logger.Debug(" version info file updated");
        }

        public static void Copy(string sourceDirectory, string targetDirectory)
        {
            DirectoryInfo diSource = new DirectoryInfo(sourceDirectory);
            DirectoryInfo diTarget = new DirectoryInfo(targetDirectory);

            CopyAll(diSource, diTarget);
        }

        /// <summary>
        /// Recursively copies source into target, creating folders as needed and overwriting
        /// same-named files; files only in target are kept.
        /// </summary>
        public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            Directory.CreateDirectory(target.FullName);

            // Copy each file into the new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        /// <summary>
        /// DownloadFile
        /// </summary>
        /// <param name="downloadPath">URL to Download File</param>
        /// <param name="fileName">Path to store downloaded file locally</param>
        /// <returns>True if downloaded successfully else False</returns>
        [ExcludeFromCodeCoverage]
        private static bool DownloadFile(string downloadPath, string fileName)
        {
            // With no network interface up, returns false without sending the request.
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                using var client = new HttpClient();
                using (var s = client.GetStreamAsync(downloadPath))
                {
                    using (var fs = new FileStream(fileName, FileMode.OpenOrCreate))
                    {
                        // .Result blocks until the response stream is ready; an HTTP or network
                        // error surfaces here as an exception for the caller's catch.
                        s.Result.CopyTo(fs);
                    }
                    // Reaching this line means .Result already succeeded, so this is true whenever
                    // no exception was thrown.
                    return s.IsCompletedSuccessfully;
                }
            }
            return false;
        }
    }
}
