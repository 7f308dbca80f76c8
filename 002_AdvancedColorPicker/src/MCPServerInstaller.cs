using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using AltTesterDesktop.Networking;
using Newtonsoft.Json;

/// <summary>
/// The AI extension's latest version and where to download it, as the back end reports them.
/// </summary>
public class MCPServerConfiguration
{
    public string Version;
    public string DownloadUrl;

    /// <summary>
    /// Null when the back end can't be asked or answers something else than a configuration.
    /// </summary>
    public static async Task<MCPServerConfiguration> FetchConfigurationAsync()
    {
        var response = await NetworkController.Get(NetworkController.ALTTESTERDOTCOM + "/ai-extension/configuration");
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }
        try
        {
            return JsonConvert.DeserializeObject<MCPServerConfiguration>(await response.Content.ReadAsStringAsync());
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// Installs the AI extension into the "ai-extension" folder of the desktop's files and records the
/// installed version there.
/// </summary>
public class MCPServerInstaller
{
    private const string VERSION_FILE = "version.txt";
    private readonly MCPServerConfiguration configuration;

    public MCPServerInstaller(MCPServerConfiguration configuration)
    {
        this.configuration = configuration;
    }

    public string GetMCPServerPath()
    {
        return Path.Combine(AltTesterDesktopController.Instance.SettingsData.AltTesterFilesPath, "ai-extension");
    }

    public string? GetMCPServerVersion()
    {
        string versionFile = Path.Combine(GetMCPServerPath(), VERSION_FILE);
        return File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : null;
    }

    public bool IsServerDownloaded()
    {
        return GetMCPServerVersion() != null;
    }

    public bool IsServerLatestVersion()
    {
        return GetMCPServerVersion() == configuration.Version;
    }

    /// <summary>
    /// Replaces the folder's content with the downloaded archive's; gives a success text or an
    /// error text.
    /// </summary>
    public async Task<(string success, string error)> DownloadAndInstallAsync()
    {
        var response = await NetworkController.Get(configuration.DownloadUrl);
        if (!response.IsSuccessStatusCode)
        {
            return (null, string.Format("Download failed with status code {0}.", (int)response.StatusCode));
        }
        string installPath = GetMCPServerPath();
        if (Directory.Exists(installPath))
        {
            Directory.Delete(installPath, true);
        }
        using (var archive = new ZipArchive(await response.Content.ReadAsStreamAsync()))
        {
            archive.ExtractToDirectory(installPath);
        }
        File.WriteAllText(Path.Combine(installPath, VERSION_FILE), configuration.Version);
        return (string.Format("AI Extension {0} installed at {1}.", configuration.Version, installPath), null);
    }
}
