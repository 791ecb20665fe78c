using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace MelvoTia;

/// <summary>
/// bootstrap-config.json beside the setup exe. A key that is absent or null reads as "".
/// </summary>
[DataContract]
internal sealed class BootstrapConfig
{
#pragma warning disable CS0649 // The fields are set by DataContractJsonSerializer.
    [DataMember(Name = "launcher_zip_url")] private string? _launcherZipUrl;
    [DataMember(Name = "launcher_zip_sha256")] private string? _launcherZipSha256;
    [DataMember(Name = "game_root_subfolder")] private string? _gameRootSubfolder;
    [DataMember(Name = "setup_description")] private string? _setupDescription;
    [DataMember(Name = "product_folder_name")] private string? _productFolderName;
#pragma warning restore CS0649

    internal string LauncherZipUrl => _launcherZipUrl ?? "";
    internal string LauncherZipSha256 => _launcherZipSha256 ?? "";
    internal string GameRootSubfolder => _gameRootSubfolder ?? "";
    internal string SetupDescription => _setupDescription ?? "";
    internal string ProductFolderName => _productFolderName ?? "";

    /// <summary>Null when the file is missing; throws when it exists but can't be read or parsed.</summary>
    internal static BootstrapConfig? Load(string path)
    {
        if (!File.Exists(path)) return null;
        using var stream = File.OpenRead(path);
        return (BootstrapConfig?)new DataContractJsonSerializer(typeof(BootstrapConfig)).ReadObject(stream);
    }

    /// <summary>The values for a setup that carries its archive: no download, the default folders.</summary>
    internal static BootstrapConfig EmbeddedInstallerDefaults() => new()
    {
        _productFolderName = "Zenrivex",
        _gameRootSubfolder = @"Game\Zenrivex"
    };
}
