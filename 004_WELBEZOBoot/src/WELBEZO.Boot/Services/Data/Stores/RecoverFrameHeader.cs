/*
 * Describes the JSON header of a recovery journal frame, plus a compressed variant that also
 * carries Brotli-compressed payload bytes and the original payload length; Matches checks a
 * decoded header against a persisted batch field by field.
 */
using System.Text.Json.Serialization;

namespace WELBEZO.Boot.Services.Data.Stores;

internal sealed partial class DataStoreService
{
    /// <summary>预写日志恢复帧头。</summary>
    private partial record RecoverFrameHeader
    {
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get => aky; init => aky = value; }

        [JsonPropertyName("isDeleted")]
        public bool IsDeleted { get => akz; init => akz = value; }

        [JsonPropertyName("isStageOnly")]
        public bool IsStageOnly { get => ala; init => ala = value; }

        [JsonPropertyName("recoverStage")]
        public int RecoverStage { get => alb; init => alb = value; }

        [JsonPropertyName("sequence")]
        public long Sequence { get => alc; init => alc = value; }

        [JsonPropertyName("idempotencyKey")]
        public string IdempotencyKey { get => ald; init => ald = value; }

        [JsonPropertyName("retryCount")]
        public int RetryCount { get => ale; init => ale = value; }

        [JsonPropertyName("captureTime")]
        public DateTime CaptureTime { get => alf; init => alf = value; }

        /// <summary>
        /// Exact comparison of all eight header fields, where strings compare ordinally and
        /// DateTime values compare by ticks, so equal ticks with a different Kind still match.
        /// </summary>
        internal bool Matches(PersistedDataBatch entry)
            => SchemaVersion == entry.SchemaVersion
               && IsDeleted == entry.IsDeleted
               && IsStageOnly == entry.IsStageOnly
               && RecoverStage == entry.RecoverStage
               && Sequence == entry.Sequence
               && IdempotencyKey == entry.IdempotencyKey
               && RetryCount == entry.RetryCount
               && CaptureTime == entry.CaptureTime;
    }

    private sealed record CompressedRecoverFrame : RecoverFrameHeader
    {
        [JsonPropertyName("uncompressedLength")]
        public int UncompressedLength { get; init; }

        /// <summary>
        /// System.Text.Json writes this as a Base64 string, and UncompressedLength records the
        /// payload size before compression.
        /// </summary>
        [JsonPropertyName("brotli")]
        public ReadOnlyMemory<byte> Brotli { get; init; }
    }
}
