/*
 * Downloads an attachment by id through the REST service and decodes it into a frozen WPF
 * BitmapImage. It returns null when the status code is not a success, when the content stream is
 * null, or when decoding throws NotSupportedException or IOException. Other exceptions propagate
 * to the caller.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Bradenix.Util;
using Logger = NLog.Logger;
using LogManager = NLog.LogManager;

namespace Bradenix.Services
{
    public class AttachmentService : IAttachmentService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly IRestService _restService;

        public AttachmentService(IRestService restService)
        {
            _restService = restService;
        }

        public async Task<BitmapImage> LoadAttachmentImage(int attachmentId)
        {
            // The attachment id is formatted into the ApiUrls.ATTACHMENT_DOWNLOAD template.
            var response = await _restService.HttpGet(string.Format(ApiUrls.ATTACHMENT_DOWNLOAD, attachmentId));

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            BitmapImage image;
            try
            {
                using (Stream stream = await response.Content.ReadAsStreamAsync())
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad makes EndInit read the whole stream into memory, so the image stays
                    // usable after the using block disposes the stream.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    // Freezing makes the image read-only, which lets WPF use it on threads other
                    // than the one that built it, such as the UI thread.
                    image.Freeze();
                }
            }
            catch (NotSupportedException e)
            {
                // Here the exception means the downloaded content could not be decoded as an
                // image.
                Logger.Warn($"Loading of attachment with id '{attachmentId}' failed. Only image attachments are supported.");
                Logger.Debug(e, $"Loading of attachment with id '{attachmentId}' failed");
                return null;
                
            }
            catch (IOException ioe)
            {
                Logger.Warn($"Loading of attachment with id '{attachmentId}' failed. Reason: {ioe.Message}");
                Logger.Debug(ioe, $"Loading of attachment with id '{attachmentId}' failed");
                return null;
            }
            

            return image;
        }
    }
}
