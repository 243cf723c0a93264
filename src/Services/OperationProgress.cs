/*
 * Carries one progress update: the operation kind, a percent and a message. Create clamps the
 * percent to 0–100, so 150 becomes 100 and -5 becomes 0, and turns a null message into an empty
 * string.
 */
using ZENBEVIK.Ingest.Models;

namespace ZENBEVIK.Ingest.Services
{
    public sealed class OperationProgress
    {
        public BucketOperationKind Operation { get; set; }
        public int Percent { get; set; }
        public string Message { get; set; }

        public static OperationProgress Create(BucketOperationKind operation, int percent, string message)
        {
            return new OperationProgress
            {
                Operation = operation,
                Percent = percent < 0 ? 0 : percent > 100 ? 100 : percent,
                Message = message ?? string.Empty
            };
        }
    }
}
