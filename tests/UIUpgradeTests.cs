/*
 * Runs the MFE upgrade end to end against an HTTP server on a loopback port that serves whatever
 * the served map holds. Each test builds a LocalState folder whose App folder lists its MFEs at
 * version 1.1 and publishes zips and catalog entries. It then either sends LoadUI to a real
 * AppWire process or calls UIAutoUpgrade directly. The catalog reaches AppWire as a gcab cabinet,
 * which can be signed by a fresh self-signed certificate that CODE_SIGNING_CA_FILE names.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using Torritix.SupportAssist.Client.AppWire.AutoUpgrade;
using Xunit;

namespace Torritix.SupportAssist.Client.AppWire.Tests
{
    public class UIUpgradeTests : IDisposable
    {
        private const string Version = "5.0.0.0";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test has its own folder and server.
        /// </summary>
        private readonly string work = Directory.CreateTempSubdirectory("appwire-").FullName;

        private readonly string serverUrl = AppWireProcess.FreeLoopbackUrl();

        /// <summary>
        /// Maps a request path to a response body; tests fill it after the server starts and before
        /// AppWire asks.
        /// </summary>
        private readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();

        private readonly HttpListener server;

        public UIUpgradeTests()
        {
            server = AppWireProcess.Listen(serverUrl);
            // Not awaited; the loop runs until Dispose closes the listener.
            _ = ServeAsync();
        }

        [Fact]
        public void LoadUIReplacesAnOutdatedMfeFromTheSignedCatalog()
        {
            var localState = LocalState("sa-home");
            ServeCatalog(true, Publish("sa-home", "1.2", ["*"], []));

            // The answer is LoadUI's bool as text. The old sa-home folder is gone, the new one
            // sits at the catalog's Path, and version.json is rewritten with the new entry.
            Assert.Equal(KeyValuePair.Create("LoadUI", "True"), LoadUI(localState));
            Assert.False(Directory.Exists(Path.Combine(localState, "App", "sa-home")));
            Assert.Equal("sa-home 1.2", File.ReadAllText(Path.Combine(localState, "App", "sa-home-1.2", "index.html")));
            Assert.Equal("[{\"MfeName\":\"sa-home\",\"MFEVersion\":\"1.2\",\"RelativePath\":\"App/sa-home-1.2\"}]", File.ReadAllText(Path.Combine(localState, "App", "version.json")));
        }

        [Fact]
        public void LoadUIReplacesNothingWhenTheCatalogSignatureDoesNotVerify()
        {
            var localState = LocalState("sa-home");
            ServeCatalog(false, Publish("sa-home", "1.2", ["*"], []));

            // Without a signature osslsigncode verify fails, so nothing is replaced, yet LoadUI
            // still answers True since no revert is required.
            Assert.Equal(KeyValuePair.Create("LoadUI", "True"), LoadUI(localState));
            Assert.True(File.Exists(Path.Combine(localState, "App", "sa-home", "old.js")));
            Assert.False(Directory.Exists(Path.Combine(localState, "App", "sa-home-1.2")));
        }

        [Fact]
        public void LoadUIAsksForARevertWhenTheCopyFailsPartWay()
        {
            var localState = LocalState("sa-home");
            // A file at the new folder's path makes the copy stop part way, so the tracker stays
            // set and LoadUI answers False.
            File.WriteAllText(Path.Combine(localState, "App", "sa-home-1.2"), "a file where the new folder goes");
            ServeCatalog(true, Publish("sa-home", "1.2", ["*"], []));

            Assert.Equal(KeyValuePair.Create("LoadUI", "False"), LoadUI(localState));
        }

        [Theory]
        [InlineData("1.2", "1.2.0.1", true)]
        [InlineData("1.2.3.4", "1.2.3", false)]
        [InlineData("2.0", "1.9.9.9", false)]
        [InlineData("1.9.9", "1.10", true)]
        [InlineData("1.2.3.4", "1.2.3.4", false)]
        public void ComparesVersionsPaddedToFourParts(string installed, string catalog, bool higher)
        {
            Assert.Equal(higher, UIAutoUpgrade.IsHigherVersionAvailable(new StringBuilder(installed), new StringBuilder(catalog)));
        }

        [Fact]
        public void UpgradesOnlyTheMfesThatTheIncludeAndExcludeListsLetIn()
        {
            string[] names = ["all", "excluded-all", "excluded-here", "included-here", "included-elsewhere"];
            var localState = LocalState(names);
            var tmp = Directory.CreateDirectory(Path.Combine(work, "tmp")).FullName;
            // The catalog is written already unpacked into tmp, so no cabinet or signature is
            // involved; its zips are served under BaseUrl.
            File.WriteAllText(Path.Combine(tmp, "UIAutoUpgrade.json"), Catalog(
                Publish("all", "2.0", ["*"], []),
                Publish("excluded-all", "2.0", ["*"], ["*"]),
                Publish("excluded-here", "2.0", ["*"], [Version]),
                Publish("included-here", "2.0", [Version], []),
                Publish("included-elsewhere", "2.0", ["4.0.0.0"], [])));

            Assert.True(UIAutoUpgrade.IsUiUpgradeAvailable(tmp, localState, Version));
            Assert.Equal(["all", "included-here"], names.Where(name => Directory.Exists(Path.Combine(localState, "App", name + "-2.0"))));
        }

        [Fact]
        public void CleansTheSiriusShellButKeepsItsVersionFileAndCdn()
        {
            // Besides old.js the shell gets a version.json, a cdn folder and an assets folder;
            // after the replace only version.json, cdn and the zip's index.html remain.
            var localState = LocalState("sa-sirius-shell");
            var shell = Path.Combine(localState, "App", "sa-sirius-shell");
            File.WriteAllText(Path.Combine(shell, "version.json"), "{}");
            Directory.CreateDirectory(Path.Combine(shell, "cdn"));
            Directory.CreateDirectory(Path.Combine(shell, "assets"));
            var tmp = Directory.CreateDirectory(Path.Combine(work, "tmp")).FullName;
            // The zip lies in tmp under the MFE's name, and the server holds nothing for it.
            File.WriteAllBytes(Path.Combine(tmp, "sa-sirius-shell.zip"), Zip("new shell"));
            var shellDetails = new MfeDetails { MFEName = "sa-sirius-shell", MFEVersion = "2.0", RelativePath = "App/sa-sirius-shell", ExistingLocation = "App/sa-sirius-shell" };

            Assert.True(UIAutoUpgrade.ExtractFilesAndReplace(tmp, localState, [shellDetails]));
            Assert.Equal(["index.html", "version.json"], Directory.GetFiles(shell).Select(Path.GetFileName).Order());
            Assert.Equal(["cdn"], Directory.GetDirectories(shell).Select(Path.GetFileName));
        }

        public void Dispose()
        {
            // Closing the listener ends ServeAsync's loop; the recursive delete also removes
            // AppWire's temporary files.
            server.Close();
            Directory.Delete(work, true);
        }

        /// <summary>
        /// A LocalState folder whose App folder holds the given MFEs at version 1.1.
        /// </summary>
        private string LocalState(params string[] names)
        {
            var localState = Path.Combine(work, "LocalState");
            foreach (var name in names)
            {
                Directory.CreateDirectory(Path.Combine(localState, "App", name));
                File.WriteAllText(Path.Combine(localState, "App", name, "old.js"), "");
            }

            // These property names and the App/ prefix match the version.json form the first test
            // expects after an upgrade.
            var installed = names.Select(name => new { MfeName = name, MFEVersion = "1.1", RelativePath = "App/" + name });
            File.WriteAllText(Path.Combine(localState, "App", "version.json"), JsonSerializer.Serialize(installed));
            return localState;
        }

        /// <summary>
        /// Serves the MFE's zip and gives its catalog entry.
        /// </summary>
        private object Publish(string name, string version, string[] include, string[] exclude)
        {
            // The zip URL is BaseUrl plus DownloadPath: for sa-home 1.2 that is
            // /mfe/sa-home-1.2.zip, and its index.html holds "sa-home 1.2" for the checks to read.
            served[$"/mfe/{name}-{version}.zip"] = Zip($"{name} {version}");
            return new { MfeName = name, MFEVersion = version, Path = $"App/{name}-{version}", DownloadPath = $"{name}-{version}.zip", IncludeList = include, ExcludeList = exclude };
        }

        private string Catalog(params object[] entries)
        {
            return JsonSerializer.Serialize(new { BaseUrl = serverUrl + "mfe/", MFEDetails = entries });
        }

        /// <summary>
        /// Serves the catalog cabinet, signed with a certificate that CODE_SIGNING_CA_FILE trusts or
        /// not signed at all.
        /// </summary>
        private void ServeCatalog(bool signed, params object[] entries)
        {
            File.WriteAllText(Path.Combine(work, "UIAutoUpgrade.json"), Catalog(entries));
            Run("gcab", "-c", "-n", "catalog.cab", "UIAutoUpgrade.json");
            // The certificate is made even when unsigned, because LoadUI always points
            // CODE_SIGNING_CA_FILE at cert.pem.
            Run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", "key.pem", "-out", "cert.pem", "-days", "2",
                "-subj", "/CN=AppWire Test", "-addext", "extendedKeyUsage=codeSigning");
            if (signed)
            {
                Run("osslsigncode", "sign", "-certs", "cert.pem", "-key", "key.pem", "-in", "catalog.cab", "-out", "signed.cab");
            }

            // Only this path holds the catalog, under the server address that LoadUI passes as
            // FTP_SERVER_PATH.
            served["/serviceability/catalog/SupportAssistAgentCatalog.cab"] = File.ReadAllBytes(Path.Combine(work, signed ? "signed.cab" : "catalog.cab"));
        }

        private KeyValuePair<string, string> LoadUI(string localState)
        {
            // TMPDIR moves AppWire's temporary files into the test folder, which Dispose deletes.
            using var appWire = new AppWireProcess("{}", environment: [("FTP_SERVER_PATH", serverUrl), ("CODE_SIGNING_CA_FILE", Path.Combine(work, "cert.pem")), ("TMPDIR", work)]);
            appWire.Send("LoadUI", localState);
            return appWire.Receive();
        }

        private void Run(string fileName, params string[] arguments)
        {
            using var tool = Process.Start(new ProcessStartInfo(fileName, arguments) { WorkingDirectory = work, RedirectStandardOutput = true, RedirectStandardError = true });
            // Standard output is read in the background while standard error is read here, so
            // neither pipe can fill up and stall the tool.
            var output = tool.StandardOutput.ReadToEndAsync();
            var errors = tool.StandardError.ReadToEnd();
            tool.WaitForExit();
            Assert.True(tool.ExitCode == 0, $"{fileName} failed: {output.Result}{errors}");
        }

        private static byte[] Zip(string index)
        {
            using var stream = new MemoryStream();
            // The archive is disposed before ToArray so its central directory is written into the
            // stream.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("index.html").Open()))
            {
                writer.Write(index);
            }

            return stream.ToArray();
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                var context = await server.GetContextAsync();
                // Requests are answered one at a time; a path not in served gets a 404 with no
                // body.
                if (served.TryGetValue(context.Request.Url.AbsolutePath, out var body))
                {
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                context.Response.Close();
            }
        }
    }
}
