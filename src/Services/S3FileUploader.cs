/*
 * Uploads a local file to an S3 bucket in the ap-south-1 region and returns a URL for it. The
 * object key is the folder plus the file name.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Welnovel.Services
{
    public class S3FileUploader
    {

        public async Task<string> UploadFileToS3Async(
           string filePath,
           string bucketName,
           string s3Folder,       // Folder path like "invoices/2026"
           string accessKey,
           string secretKey)
        {
            string s3baseurl = "https://document-store.example/";
            // A missing file throws before any S3 client is created.
            if (!File.Exists(filePath))
                throw new FileNotFoundException("File not found: " + filePath);

            using (var s3Client = new AmazonS3Client(accessKey, secretKey, RegionEndpoint.APSouth1))
            {
                string fileName = Path.GetFileName(filePath);
                // Example: folder "DocumentRequest" and file "42.pdf" give the key
                // "DocumentRequest/42.pdf"; the returned URL is the fixed base followed by this
                // key, without the bucket name.
                string s3Key = s3Folder + "/" + fileName;

                var transferUtility = new TransferUtility(s3Client);
                await transferUtility.UploadAsync(filePath, bucketName, s3Key);

                // Return full S3 URL
                return s3baseurl + s3Key;
            }
        }
    }
}
