/*
 * Wraps Azure Storage access for one customer container: blobs are read and written in that
 * container, and four work queues whose names are built from the container name are polled and
 * cleared. Each public read or remove method passes its queue name to GetMessageQueue or
 * RemoveFromQueue. Every call parses the connection string and builds a fresh client, so no
 * connection state is kept between calls. A caller reads a message, processes it, then calls the
 * matching remove method; a message that is not removed becomes visible again after the queue's
 * visibility timeout.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Configuration;
using System;
using System.IO;
using Dortara.LegislativeManagement.LaserficheIntegration.DataModels;

namespace Dortara.LegislativeManagement.LaserficheIntegration
{
    public class AzureLogic
    {
        /// <summary>
        /// Connection string for queue operations; CloudStorageAccount.Parse rejects a missing or
        /// malformed value at each queue call, not at construction.
        /// </summary>
        string _storageQueueAccount = ConfigurationManager.AppSettings["StorageQueueAccount"];
        /// <summary>
        /// Blob transfers use the StorageBlobAccount setting, while queue reads and deletes use the
        /// StorageQueueAccount setting, so blobs and queues can live in different storage accounts.
        /// </summary>
        string _storageBlobAccount = ConfigurationManager.AppSettings["StorageBlobAccount"];
        /// <summary>
        /// Serves both as the blob container name and as the prefix of every queue name; it stays
        /// empty until a constructor sets it.
        /// </summary>
        string _azureContainerName = "";
        string _compileQueueName = "";
        string _uploadQueueName = "";
        string _fieldsQueueName = "";
        string _downloadQueueName = "";


        /// <summary>
        /// Takes the container name from the AzureContainerName app setting; with "cust1" the
        /// upload queue becomes "cust1-laserfiche-upload".
        /// </summary>
        public AzureLogic()
        {
            _azureContainerName = ConfigurationManager.AppSettings["AzureContainerName"];
            _compileQueueName = _azureContainerName + "-laserfish-compileddocument";
            _uploadQueueName = _azureContainerName + "-laserfiche-upload";
            _fieldsQueueName = _azureContainerName + "-laserfiche-fields";
            _downloadQueueName = _azureContainerName + "-laserfiche-download";
        }

        /// <summary>
        /// Derives the names the same way as the parameterless constructor, but from the settings
        /// model, so the queue set follows whichever container name is passed in.
        /// </summary>
        public AzureLogic(LaserficheSettingsModel settings) {
            _azureContainerName = settings.CustomerContainerName;
            _compileQueueName = _azureContainerName + "-laserfish-compileddocument";
            _uploadQueueName = _azureContainerName + "-laserfiche-upload";
            _fieldsQueueName = _azureContainerName + "-laserfiche-fields";
            _downloadQueueName = _azureContainerName + "-laserfiche-download";
        }

        public CloudQueueMessage ReadQueueCompile()
        {
            return GetMessageQueue(_compileQueueName);
        }

        public CloudQueueMessage ReadQueueUpload()
        {
            return GetMessageQueue(_uploadQueueName);
        }

        public CloudQueueMessage ReadQueueFields()
        {
            return GetMessageQueue(_fieldsQueueName);
        }

        /// <summary>
        /// Pairs with RemoveFromQueueDownload, which targets the same download queue.
        /// </summary>
        public CloudQueueMessage ReadQueueAttachment()
        {
            return GetMessageQueue(_downloadQueueName);
        }

        public void RemoveFromQueueCompile(CloudQueueMessage message)
        {
            RemoveFromQueue(message, _compileQueueName);
        }

        public void RemoveFromQueueFields(CloudQueueMessage message)
        {
            RemoveFromQueue(message, _fieldsQueueName);
        }

        public void RemoveFromQueueUpload(CloudQueueMessage message)
        {
            RemoveFromQueue(message, _uploadQueueName);
        }

        public void RemoveFromQueueDownload(CloudQueueMessage message)
        {
            RemoveFromQueue(message, _downloadQueueName);
        }

        /// <summary>
        /// azurePath is the blob name inside the container; the local folder is created first
        /// because opening the target file fails when its directory is missing.
        /// </summary>
        public void DownloadToFile(string azurePath, string filePath)
        {
            var storageAccount = CloudStorageAccount.Parse(_storageBlobAccount);
            var blobClient = storageAccount.CreateCloudBlobClient();
            var container = blobClient.GetContainerReference(_azureContainerName);

            // Create directory if not exists
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));

            CloudBlockBlob cloudBlockBlob = container.GetBlockBlobReference(azurePath);
            // FileMode.Create overwrites an existing local file of the same name rather than
            // failing.
            cloudBlockBlob.DownloadToFile(filePath, FileMode.Create);
        }

        /// <summary>
        /// Blocks until the upload finishes, so the byte array must stay unchanged until it returns.
        /// </summary>
        public void SaveAzureFile(string path, byte[] file)
        {
            var storageAccount = CloudStorageAccount.Parse(_storageBlobAccount);
            var blobClient = storageAccount.CreateCloudBlobClient();
            var container = blobClient.GetContainerReference(_azureContainerName);
            var cloudBlockBlob = container.GetBlockBlobReference(path);

            // The stream wraps the caller's array without copying and is read-only, so the upload
            // cannot alter it.
            using (var stream = new MemoryStream(file, false))
            {
                // Wait blocks the calling thread and rethrows any upload failure wrapped in an
                // AggregateException; an existing blob at path is replaced.
                cloudBlockBlob.UploadFromStreamAsync(stream).Wait();
            }
        }

        /// <summary>
        /// Returns null when the queue does not exist or holds no visible message; a returned
        /// message is hidden from other readers until it is deleted or its visibility timeout ends.
        /// </summary>
        private CloudQueueMessage GetMessageQueue(string queueName)
        {
            CloudQueueMessage retrievedMessage = null;
            var storageAccount = CloudStorageAccount.Parse(_storageQueueAccount);
            var queueClient = storageAccount.CreateCloudQueueClient();
            var queue = queueClient.GetQueueReference(queueName);
            // The existence check avoids the error GetMessage raises on a missing queue, at the
            // cost of an extra request per poll.
            if (queue.Exists())
            {
                retrievedMessage = queue.GetMessage();
            }

            return retrievedMessage;
        }

        /// <summary>
        /// Deletion uses the message's id and pop receipt, so message must come from a GetMessage
        /// call on this same queue.
        /// </summary>
        private void RemoveFromQueue(CloudQueueMessage message, string queueName)
        {
            try
            {
                var storageAccount = CloudStorageAccount.Parse(_storageQueueAccount);
                var queueClient = storageAccount.CreateCloudQueueClient();
                var queue = queueClient.GetQueueReference(queueName);
                // Any exception, including a stale pop receipt or a null message, is swallowed, so
                // callers get no signal; a message left undeleted reappears for another read.
                queue.DeleteMessage(message);
            }
            catch (Exception) {
            }
        }
    }
}
