/*
 * Distinguishes a transfer's direction, either a download or an upload.
 */
namespace TilePackageUploader
{
    public enum TransferTypeEnum
    {
        Download,
        Upload
    }
}
