namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

/// <summary>
/// How product/category/brand images are stored in nop (images are required to migrate).
/// </summary>
public enum ContentImagesMode
{
    /// <summary>
    /// Create picture rows that reference the original Wix static HTTPS URL (FileUrl).
    /// Fewer bytes, fast; best effort if Wix keeps the URL. Still HTTP, not Azure Blob.
    /// </summary>
    Keep = 0,

    /// <summary>
    /// Download each image from Wix and save to nop picture storage (disk or Azure from Azure Media).
    /// LoadOnly: disk → source DB path/URL → wix:// artifact. StepRunner: without a prepared
    /// artifact, downloads from FileUrl.
    /// </summary>
    Download = 10
}
