// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Media;

public class Picture : BaseEntity
{
    public string MimeType { get; set; }

    public string SeoFilename { get; set; }

    public string AltAttribute { get; set; }

    public string TitleAttribute { get; set; }

    public bool IsNew { get; set; }
}

public class PictureBinary : BaseEntity
{
    public int PictureId { get; set; }

    public byte[] BinaryData { get; set; }
}

public enum PictureType
{
    Entity = 0
}

public class MediaSettings : ISettings
{
    public bool AllowSvgUploads { get; set; }
}

public class Video : BaseEntity
{
    public string VideoUrl { get; set; }
}
