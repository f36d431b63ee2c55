// Stand-in for nopCommerce (the host): the picture and video services of Nop.Services.Media; pictures are kept in the
// database and written as files under wwwroot/images/thumbs when their URL is asked for.
using Nop.Core.Infrastructure;
using Nop.Services.Seo;

namespace Nop.Services.Media
{
    #region Pictures

    public interface IPictureService
    {
        /// <summary>Gets a picture by id; null for 0 or a missing picture.</summary>
        Task<Picture> GetPictureByIdAsync(int pictureId);

        /// <summary>Gets the SEO file name for a picture name: a lowercase URL slug.</summary>
        Task<string> GetPictureSeNameAsync(string name);

        /// <summary>Inserts a picture with its binary.</summary>
        Task<Picture> InsertPictureAsync(byte[] pictureBinary, string mimeType, string seoFilename,
            string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true);

        /// <summary>Replaces the binary and details of a picture; null when the picture is missing.</summary>
        Task<Picture> UpdatePictureAsync(int pictureId, byte[] pictureBinary, string mimeType, string seoFilename,
            string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true);

        /// <summary>
        /// Gets the URL of a picture under the store location, writing its file when it is not there yet; for a missing
        /// picture the default picture's URL, or an empty string without showDefaultPicture.
        /// </summary>
        Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true,
            string storeLocation = null, PictureType defaultPictureType = PictureType.Entity);

        /// <summary>Deletes a picture, its binary and its files.</summary>
        Task DeletePictureAsync(Picture picture);
    }

    public class PictureService : IPictureService
    {
        protected const string ThumbsPath = "~/wwwroot/images/thumbs";
        protected const string ThumbsUrlPath = "images/thumbs/";
        protected const string DefaultImageUrlPath = "images/default-image.png";

        protected readonly IRepository<Picture> _pictureRepository;
        protected readonly IRepository<PictureBinary> _pictureBinaryRepository;
        protected readonly IRepository<Store> _storeRepository;
        protected readonly IUrlRecordService _urlRecordService;
        protected readonly INopFileProvider _fileProvider;

        public PictureService(IRepository<Picture> pictureRepository,
            IRepository<PictureBinary> pictureBinaryRepository,
            IRepository<Store> storeRepository,
            IUrlRecordService urlRecordService,
            INopFileProvider fileProvider)
        {
            _pictureRepository = pictureRepository;
            _pictureBinaryRepository = pictureBinaryRepository;
            _storeRepository = storeRepository;
            _urlRecordService = urlRecordService;
            _fileProvider = fileProvider;
        }

        #region Utilities

        /// <summary>
        /// The MIME type that the binary's signature shows (JPEG, PNG, GIF, WebP, BMP, ICO); null when it shows none.
        /// </summary>
        protected static string GetMimeTypeFromSignature(byte[] binary)
        {
            if (binary == null || binary.Length < 4)
                return null;

            bool StartsWith(int offset, params byte[] signature) =>
                binary.Length >= offset + signature.Length && binary.AsSpan(offset, signature.Length).SequenceEqual(signature);

            if (StartsWith(0, 0xFF, 0xD8, 0xFF))
                return "image/jpeg";
            if (StartsWith(0, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A))
                return "image/png";
            if (StartsWith(0, (byte)'G', (byte)'I', (byte)'F', (byte)'8'))
                return "image/gif";
            if (StartsWith(0, (byte)'R', (byte)'I', (byte)'F', (byte)'F') && StartsWith(8, (byte)'W', (byte)'E', (byte)'B', (byte)'P'))
                return "image/webp";
            if (StartsWith(0, (byte)'B', (byte)'M'))
                return "image/bmp";
            if (StartsWith(0, 0x00, 0x00, 0x01, 0x00))
                return "image/x-icon";

            return null;
        }

        /// <summary>
        /// Checks a binary before it is stored: it must not be empty, and the MIME type follows the image format that the
        /// binary's signature shows.
        /// </summary>
        protected static string ValidateBinary(byte[] pictureBinary, string mimeType)
        {
            // nopCommerce also resizes the picture to its maximum image size setting and
            // re-encodes it while validating. This stub stores the binary as given and only
            // corrects the MIME type.
            if (pictureBinary == null || pictureBinary.Length == 0)
                throw new ArgumentException("The picture binary is empty.", nameof(pictureBinary));

            return GetMimeTypeFromSignature(pictureBinary) ?? mimeType;
        }

        protected static string GetFileExtension(string mimeType)
        {
            var subtype = (mimeType ?? string.Empty).Split('/').LastOrDefault()?.Split(';')[0].Trim().ToLowerInvariant();
            return subtype switch
            {
                null or "" => "jpeg",
                "svg+xml" => "svg",
                "x-icon" or "vnd.microsoft.icon" => "ico",
                "pjpeg" => "jpeg",
                _ => subtype
            };
        }

        protected static string GetFileName(Picture picture, int targetSize)
        {
            var name = picture.Id.ToString("0000000");
            if (!string.IsNullOrEmpty(picture.SeoFilename))
                name += "_" + picture.SeoFilename;
            if (targetSize > 0)
                name += "_" + targetSize;

            return $"{name}.{GetFileExtension(picture.MimeType)}";
        }

        protected virtual async Task<string> GetStoreLocationAsync(string storeLocation)
        {
            // Without a given location, this uses the first store's URL (by display order, then
            // id), or "/" when that is empty. nopCommerce takes the location of the current
            // request.
            if (string.IsNullOrEmpty(storeLocation))
            {
                var store = await _storeRepository.Table.OrderBy(item => item.DisplayOrder).ThenBy(item => item.Id).FirstOrDefaultAsync();
                storeLocation = string.IsNullOrEmpty(store?.Url) ? "/" : store.Url;
            }

            return storeLocation.EndsWith('/') ? storeLocation : storeLocation + "/";
        }

        protected virtual async Task SaveBinaryAsync(Picture picture, byte[] pictureBinary)
        {
            // Binaries always go to the database table here. nopCommerce can keep them as files
            // instead, depending on its media settings.
            var stored = await _pictureBinaryRepository.Table.FirstOrDefaultAsync(item => item.PictureId == picture.Id);
            if (stored == null)
            {
                await _pictureBinaryRepository.InsertAsync(new PictureBinary { PictureId = picture.Id, BinaryData = pictureBinary });
                return;
            }

            stored.BinaryData = pictureBinary;
            await _pictureBinaryRepository.UpdateAsync(stored);
        }

        /// <summary>Deletes the files written for a picture.</summary>
        protected virtual void DeleteFiles(Picture picture)
        {
            var directory = _fileProvider.MapPath(ThumbsPath);
            if (!System.IO.Directory.Exists(directory))
                return;

            foreach (var file in System.IO.Directory.GetFiles(directory, picture.Id.ToString("0000000") + "*.*"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                if (name.Length == 7 || name[7] == '_')
                    File.Delete(file);
            }
        }

        #endregion

        #region Methods

        public virtual Task<Picture> GetPictureByIdAsync(int pictureId) => _pictureRepository.GetByIdAsync(pictureId);

        public virtual Task<string> GetPictureSeNameAsync(string name) => _urlRecordService.GetSeNameAsync(name, true, false);

        public virtual async Task<Picture> InsertPictureAsync(byte[] pictureBinary, string mimeType, string seoFilename,
            string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true)
        {
            if (validateBinary)
                mimeType = ValidateBinary(pictureBinary, mimeType);

            // nopCommerce cuts the MIME type to 20 characters and the SEO file name to 100 before
            // saving. This stub stores both unchanged.
            var picture = new Picture
            {
                MimeType = mimeType,
                SeoFilename = seoFilename,
                AltAttribute = altAttribute,
                TitleAttribute = titleAttribute,
                IsNew = isNew
            };
            await _pictureRepository.InsertAsync(picture);
            await SaveBinaryAsync(picture, pictureBinary ?? []);

            return picture;
        }

        public virtual async Task<Picture> UpdatePictureAsync(int pictureId, byte[] pictureBinary, string mimeType, string seoFilename,
            string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true)
        {
            var picture = await GetPictureByIdAsync(pictureId);
            if (picture == null)
                return null;

            if (validateBinary)
                mimeType = ValidateBinary(pictureBinary, mimeType);

            //the files of the old binary go
            DeleteFiles(picture);

            picture.MimeType = mimeType;
            picture.SeoFilename = seoFilename;
            picture.AltAttribute = altAttribute;
            picture.TitleAttribute = titleAttribute;
            picture.IsNew = isNew;
            await _pictureRepository.UpdateAsync(picture);
            await SaveBinaryAsync(picture, pictureBinary ?? []);

            return picture;
        }

        public virtual async Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true,
            string storeLocation = null, PictureType defaultPictureType = PictureType.Entity)
        {
            var location = await GetStoreLocationAsync(storeLocation);
            var picture = await GetPictureByIdAsync(pictureId);
            var binary = picture == null
                ? null
                : (await _pictureBinaryRepository.Table.FirstOrDefaultAsync(item => item.PictureId == picture.Id))?.BinaryData;

            if (binary == null || binary.Length == 0)
                return showDefaultPicture ? location + DefaultImageUrlPath : string.Empty;

            //the stand-in has no image library: every size is served from the stored binary
            var fileName = GetFileName(picture, targetSize);
            var directory = _fileProvider.MapPath(ThumbsPath);
            var filePath = Path.Combine(directory, fileName);
            if (!File.Exists(filePath))
            {
                System.IO.Directory.CreateDirectory(directory);
                await File.WriteAllBytesAsync(filePath, binary);
            }

            if (picture.IsNew)
            {
                picture.IsNew = false;
                await _pictureRepository.UpdateAsync(picture);
            }

            return location + ThumbsUrlPath + fileName;
        }

        public virtual async Task DeletePictureAsync(Picture picture)
        {
            ArgumentNullException.ThrowIfNull(picture);

            DeleteFiles(picture);
            await _pictureBinaryRepository.DeleteAsync(item => item.PictureId == picture.Id);
            await _pictureRepository.DeleteAsync(picture);
        }

        #endregion
    }

    #endregion

    #region Videos

    public interface IVideoService
    {
        /// <summary>Gets a video by id; null for 0 or a missing video.</summary>
        Task<Video> GetVideoByIdAsync(int videoId);

        Task InsertVideoAsync(Video video);

        Task DeleteVideoAsync(Video video);
    }

    public class VideoService : IVideoService
    {
        protected readonly IRepository<Video> _videoRepository;

        public VideoService(IRepository<Video> videoRepository)
        {
            _videoRepository = videoRepository;
        }

        public virtual Task<Video> GetVideoByIdAsync(int videoId) => _videoRepository.GetByIdAsync(videoId);

        public virtual Task InsertVideoAsync(Video video) => _videoRepository.InsertAsync(video);

        public virtual Task DeleteVideoAsync(Video video) => _videoRepository.DeleteAsync(video);
    }

    #endregion
}
