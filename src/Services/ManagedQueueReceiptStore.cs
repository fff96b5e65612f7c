/*
 * Saves queue receipts as one JSON file per QueueInstanceId and reads them back only if an
 * embedded SHA-256 still matches. The hash is taken over the compact JSON of the receipt with
 * PayloadSha256 blanked, then stored in that field, and the file is written indented. Loading
 * blanks the field again, re-serializes, re-hashes and compares. MarkRemovedAsync loads a verified
 * receipt, changes its state and saves it again, which recomputes the hash.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using SYDATRA.Models;

namespace SYDATRA.Services
{
    public sealed class ManagedQueueReceiptStore
    {
        private readonly string _rootDirectory;

        public ManagedQueueReceiptStore(string rootDirectory = null)
        {
            // Default: <CommonApplicationData>\SYDATRA\QueueReceipts.
            _rootDirectory = string.IsNullOrWhiteSpace(rootDirectory)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SYDATRA", "QueueReceipts")
                : rootDirectory;
        }

        public async Task<string> SaveAsync(ManagedQueueReceipt receipt)
        {
            if (receipt == null || string.IsNullOrWhiteSpace(receipt.QueueInstanceId))
            {
                throw new ArgumentException("유효한 큐 영수증이 필요합니다.", nameof(receipt));
            }

            // Blanking first lets the load path reproduce the same input. The hash covers the
            // compact serialization, not the indented file text.
            receipt.PayloadSha256 = string.Empty;
            string unsignedJson = JsonSerializer.Serialize(receipt);
            // This mutates the caller's receipt object.
            receipt.PayloadSha256 = PayloadIntegrityService.ComputeSha256(unsignedJson);

            string json = JsonSerializer.Serialize(receipt, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            // The instance ID is used as the file name as-is.
            string filePath = Path.Combine(_rootDirectory, receipt.QueueInstanceId + ".json");
            await AtomicUtf8FileWriter.WriteAndVerifyAsync(filePath, json);
            return filePath;
        }

        public bool TryLoadVerified(string queueInstanceId, out ManagedQueueReceipt receipt)
        {
            receipt = null;
            if (string.IsNullOrWhiteSpace(queueInstanceId))
            {
                return false;
            }

            string filePath = Path.Combine(_rootDirectory, queueInstanceId + ".json");
            if (!File.Exists(filePath))
            {
                return false;
            }

            try
            {
                string json = File.ReadAllText(filePath);
                receipt = JsonSerializer.Deserialize<ManagedQueueReceipt>(json);
                // A receipt without a stored hash is rejected.
                string expectedSha256 = receipt?.PayloadSha256 ?? string.Empty;
                if (receipt == null || string.IsNullOrWhiteSpace(expectedSha256))
                {
                    return false;
                }

                receipt.PayloadSha256 = string.Empty;
                string unsignedJson = JsonSerializer.Serialize(receipt);
                string actualSha256 = PayloadIntegrityService.ComputeSha256(unsignedJson);
                // The stored hash is restored, so the returned receipt keeps its original value.
                receipt.PayloadSha256 = expectedSha256;
                // Hex case is ignored in the comparison.
                return string.Equals(expectedSha256, actualSha256, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any read or parse failure gives false with a null receipt, never an exception.
                receipt = null;
                return false;
            }
        }

        public async Task<bool> MarkRemovedAsync(string queueInstanceId)
        {
            // Receipts that fail verification are left unchanged.
            if (!TryLoadVerified(queueInstanceId, out ManagedQueueReceipt receipt) || receipt == null)
            {
                return false;
            }

            receipt.State = "Removed";
            receipt.UpdatedAtUtc = DateTime.UtcNow;
            // SaveAsync recomputes the hash, so the new state and time are covered.
            await SaveAsync(receipt);
            return true;
        }
    }
}
