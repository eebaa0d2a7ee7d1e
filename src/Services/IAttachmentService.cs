/*
 * Loads an attachment, chosen by its id, as a WPF bitmap image.
 */
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace Bradenix.Services
{
	public interface IAttachmentService
	{
		Task<BitmapImage> LoadAttachmentImage(int attachmentId);
	}
}
