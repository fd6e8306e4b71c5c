using Amazon.S3;
using Amazon.S3.Transfer;
using Amazon;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Welnovel.Services
{
    /// <summary>
    /// Creates a new S3 client for each upload from the keys passed in. Nothing is cached between
    /// calls.
    /// </summary>
    public class S3FileUploader
    {
        /// <summary>
        /// Uploads a file to S3 and returns the public URL of the uploaded file.
        /// </summary>
        /// <param name="filePath">Local file path to upload</param>
        /// <param name="bucketName">S3 bucket name</param>
        /// <param name="s3Folder">Folder path in S3 (e.g., "uploads/test/")</param>
        /// <param name="accessKey">AWS Access Key</param>
        /// <param name="secretKey">AWS Secret Key</param>
        /// <returns>Public URL of uploaded file</returns>
        public async Task<string> UploadFileToS3Async(
            string filePath,
            string bucketName,
            string s3Folder,
            string accessKey,
            string secretKey)
        {
            // The returned URL always uses this fixed base, whatever bucketName is passed in.
            string s3baseurl = "https://ledger-documents-bucket.s3.example/";
            if (!File.Exists(filePath))
                throw new FileNotFoundException("File not found: " + filePath);

            // Region explicitly set to ap-south-1 (Mumbai) — must match bucket region or uploads fail
            using (var s3Client = new AmazonS3Client(accessKey, secretKey, RegionEndpoint.APSouth1))
            {
                var fileName = Path.GetFileName(filePath);
                // The key is the folder plus the file name. "DocumentRequest" and "42.pdf" give
                // "DocumentRequest/42.pdf", while a folder ending in a slash produces a double
                // slash.
                var s3Key = s3Folder + "/" + fileName;

                var fileTransferUtility = new TransferUtility(s3Client);

                await fileTransferUtility.UploadAsync(
                    filePath,
                    bucketName,
                    s3Key
                );

                // Construct the public URL (for public buckets)
                return s3baseurl + s3Key;
            }
        }
    }
}
