using System.Threading;
using System.Threading.Tasks;

namespace AlvaTo.Service.Checkin;

public interface ICheckinPhotoUploader
{
    /// <summary>
    /// The photo arrives as base64 text, not as raw bytes.
    /// </summary>
    Task<CheckinPhotoUploadResult> UploadAsync(string sessionId, string clientId, string pureBase64, CancellationToken ct);
}
