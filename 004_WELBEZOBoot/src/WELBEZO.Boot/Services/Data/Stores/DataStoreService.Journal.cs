/*
 * Flattens runtime task-instance and instant-action object graphs into the flat lists of a
 * persisted batch, and rebuilds task-instance trees from such lists by matching child parent ids
 * to parent ids. It also encodes, validates and decodes write-ahead journal frames of the form
 * tag|length|SHA-256 hex|payload, where the version-2 tag wraps Brotli-compressed JSON. Loading
 * first promotes a valid leftover .tmp snapshot when the main journal is missing, then replays
 * every record into the recover queue and finally advances the sequence counters. Access to the
 * shared journal session is serialized through _recoverJournalSyncRoot.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Common.Mapping;
using WELBEZO.Boot;
using WELBEZO.Boot.Runtime;
using WELBEZO.Boot.Services.Data;
using WELBEZO.Core.Logging;
using WELBEZO.Core.Runtime;
using WELBEZO.Data.Dtos.Base;
using WELBEZO.Data.Dtos.Environment;
using WELBEZO.Data.Dtos.Equipment;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Dtos.Instant;
using WELBEZO.Data.Dtos.SystemSettings;
using WELBEZO.Data.Models.Environment;
using WELBEZO.Data.Models.Equipment;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.RuntimeStore;
using WELBEZO.Data.Models.SystemSettings;
using WELBEZO.Data.RuntimeStore;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Boot.Services.Data.Stores;

/// <summary>
/// 收口 WELBEZO.Boot 内置 Data 恢复队列服务逻辑。
/// </summary>
internal sealed partial class DataStoreService
{
    /// <summary>
    /// Builds the tree bottom-up. Parameters are grouped by action id, actions get their parameters
    /// and are grouped by process id, processes get their actions and are grouped by task id, and
    /// tasks get their processes. Each level removes the child lists it claims, so any child whose
    /// parent id matches no parent throws. For example, 1 task, 2 processes, 3 actions and 0
    /// parameters give a null parameter lookup, a process-id lookup with up to 2 keys and a task-id
    /// lookup with 1 key.
    /// </summary>
    private static List<TaskInstance> BuildTaskInstances(
        List<TaskInstanceDto> taskInstances,
        List<TaskInstanceProcessDto> processes,
        List<TaskInstanceActionDto> actions,
        List<TaskInstanceParameterDto> parameters)
    {
        // actions.Count caps the dictionary capacity, because no more distinct parent keys can be
        // useful than there are actions.
        var parametersByAction = BuildChildLookup(parameters, actions.Count, ToTaskInstanceParameterModel, static parameter => parameter.ActionId);
        var actionsByProcess = BuildChildrenByParent(
            actions,
            processes.Count,
            ToTaskInstanceActionModel,
            static action => action.TaskInstanceProcessId,
            parametersByAction,
            static action => action.Id,
            static (action, children) => action.TaskInstanceParameters = children);
        var processesByTaskInstance = BuildChildrenByParent(
            processes,
            taskInstances.Count,
            ToTaskInstanceProcessModel,
            static process => process.TaskInstanceId,
            actionsByProcess,
            static process => process.Id,
            static (process, children) => process.TaskInstanceActions = children);
        // Tasks are the root, so this level returns a flat list rather than a lookup keyed by
        // parent id.
        return BuildChildren(
            taskInstances,
            ToTaskInstanceModel,
            processesByTaskInstance,
            static task => task.Id,
            static (task, children) => task.TaskInstanceProcesses = children);
    }

    /// <summary>
    /// Writes nothing for an empty source, so the batch keeps its existing values instead of being
    /// set to null.
    /// </summary>
    private static void PopulateCarInstantActions(PersistedDataBatch persisted, IReadOnlyList<CarInstantAction> source)
    {
        if (source.Count == 0)
        {
            return;
        }
        var actions = new List<CarInstantActionDto>(source.Count);
        // The list stays null until the first parameter appears, so actions that have no
        // parameters allocate nothing.
        List<CarInstantParameterDto>? parameters = null;
        foreach (var action in source)
        {
            if (action is null)
            {
                throw new RuntimeSnapshotException("运行态载荷包含空的立即动作。");
            }
            actions.Add(action.CopyValues<CarInstantAction, CarInstantActionDto>());
            AppendMappedItems(ref parameters, action.CarInstantParameters, static parameter => parameter.CopyValues<CarInstantParameter, CarInstantParameterDto>());
        }
        // Empty lists are stored as null, which keeps the persisted shape the same whether a list
        // was empty or was never filled.
        persisted.CarInstantActions = NullIfEmpty(actions);
        persisted.CarInstantParameters = NullIfEmpty(parameters);
    }

    /// <summary>
    /// Flattens depth-first in the order task, its processes, each process's actions, then their
    /// parameters. The nesting is not stored. BuildTaskInstances later rebuilds it only from the
    /// TaskInstanceId, TaskInstanceProcessId and ActionId values carried by the copied items. A
    /// null at any level aborts the whole snapshot.
    /// </summary>
    private static void PopulateTaskInstances(PersistedDataBatch persisted, IReadOnlyList<TaskInstance> source)
    {
        if (source.Count == 0)
        {
            return;
        }
        var taskInstances = new List<TaskInstanceDto>(source.Count);
        var processes = new List<TaskInstanceProcessDto>();
        var actions = new List<TaskInstanceActionDto>();
        List<TaskInstanceParameterDto>? parameters = null;
        foreach (var task in source)
        {
            if (task is null)
            {
                throw new RuntimeSnapshotException("运行态载荷包含空的任务实例。");
            }
            taskInstances.Add(ToTaskInstanceDto(task));
            foreach (var process in task.TaskInstanceProcesses)
            {
                if (process is null)
                {
                    throw new RuntimeSnapshotException("运行态载荷包含空的子任务。");
                }
                processes.Add(process.CopyValues<TaskInstanceProcess, TaskInstanceProcessDto>());
                foreach (var action in process.TaskInstanceActions)
                {
                    if (action is null)
                    {
                        throw new RuntimeSnapshotException("运行态载荷包含空的任务动作。");
                    }
                    actions.Add(action.CopyValues<TaskInstanceAction, TaskInstanceActionDto>());
                    AppendMappedItems(ref parameters, action.TaskInstanceParameters, static parameter => parameter.CopyValues<TaskInstanceParameter, TaskInstanceParameterDto>());
                }
            }
        }
        persisted.TaskInstances = NullIfEmpty(taskInstances);
        persisted.TaskInstanceProcesses = NullIfEmpty(processes);
        persisted.TaskInstanceActions = NullIfEmpty(actions);
        persisted.TaskInstanceParameters = NullIfEmpty(parameters);
    }

    /// <summary>
    /// target may be null on entry and is created lazily with source.Count capacity when the first
    /// item arrives, so an empty source leaves it null. When it already exists, capacity is grown
    /// once. For example, 3 existing items plus 2 incoming give EnsureCapacity(5).
    /// </summary>
    private static void AppendMappedItems<TSource, TTarget>(
        ref List<TTarget>? target,
        IReadOnlyList<TSource> source,
        Func<TSource, TTarget> map)
    {
        target?.EnsureCapacity(target.Count + source.Count);
        foreach (var item in source)
        {
            if (item is null)
            {
                throw new RuntimeSnapshotException($"运行态载荷包含空的 {typeof(TSource).Name} 项。");
            }
            (target ??= new List<TTarget>(source.Count)).Add(map(item));
        }
    }

    /// <summary>
    /// Returns null for an empty source so that callers can tell there are no children at all. Keys
    /// are compared ordinally, so ids that differ only in case form separate groups. For example,
    /// 10 parameters spread over 4 actions give an initial capacity of Math.Min(10, 4) = 4.
    /// </summary>
    private static Dictionary<string, List<TChild>>? BuildChildLookup<TSource, TChild>(
        List<TSource> source,
        int parentCount,
        Func<TSource, TChild> map,
        Func<TChild, string> getParentId)
    {
        if (source.Count == 0)
        {
            return null;
        }
        var lookup = new Dictionary<string, List<TChild>>(Math.Min(source.Count, parentCount), StringComparer.Ordinal);
        foreach (var item in source)
        {
            if (item is null)
            {
                throw new RuntimeSnapshotException($"WAL 包含空的 {typeof(TSource).Name} 子项。");
            }
            var child = map(item);
            GetOrCreateList(lookup, getParentId(child)).Add(child);
        }
        return lookup;
    }

    /// <summary>
    /// Each parent takes its child list with Remove, so a list is attached at most once. If two
    /// parents share an id, only the first gets children. After the loop, any entry left in the
    /// lookup belongs to no parent and makes the load fail. The result is never null, even for an
    /// empty source.
    /// </summary>
    private static List<TParent> BuildChildren<TSource, TParent, TChild>(
        List<TSource> source,
        Func<TSource, TParent> map,
        Dictionary<string, List<TChild>>? childLookup,
        Func<TParent, string> getId,
        Action<TParent, List<TChild>> setChildren)
    {
        List<TParent>? result = null;
        foreach (var item in source)
        {
            if (item is null)
            {
                throw new RuntimeSnapshotException($"WAL 包含空的 {typeof(TSource).Name} 项。");
            }
            var parent = map(item);
            if (childLookup is not null && childLookup.Remove(getId(parent), out var children))
            {
                setChildren(parent, children);
            }
            (result ??= new List<TParent>(source.Count)).Add(parent);
        }
        if (childLookup is not null && childLookup.Count > 0)
        {
            throw new RuntimeSnapshotException("WAL 包含未关联到父项的执行子项。");
        }
        return result ?? new List<TParent>();
    }

    /// <summary>
    /// This is the middle level of the tree: each item first claims its own children, then is filed
    /// under its parent's id for the level above.
    /// </summary>
    private static Dictionary<string, List<TParent>>? BuildChildrenByParent<TSource, TParent, TChild>(
        List<TSource> source,
        int parentCount,
        Func<TSource, TParent> map,
        Func<TParent, string> getParentId,
        Dictionary<string, List<TChild>>? childLookup,
        Func<TParent, string> getId,
        Action<TParent, List<TChild>> setChildren)
    {
        // Returns null only when there are neither items nor children. If there are children but
        // no items, the loop is skipped and the orphan check below throws, because every child
        // then lacks a parent.
        if (source.Count == 0 && childLookup is null)
        {
            return null;
        }
        var lookup = new Dictionary<string, List<TParent>>(Math.Min(source.Count, parentCount), StringComparer.Ordinal);
        foreach (var item in source)
        {
            if (item is null)
            {
                throw new RuntimeSnapshotException($"WAL 包含空的 {typeof(TSource).Name} 子项。");
            }
            var parent = map(item);
            if (childLookup is not null && childLookup.Remove(getId(parent), out var children))
            {
                setChildren(parent, children);
            }
            GetOrCreateList(lookup, getParentId(parent)).Add(parent);
        }
        if (childLookup is not null && childLookup.Count > 0)
        {
            throw new RuntimeSnapshotException("WAL 包含未关联到父项的执行子项。");
        }
        return lookup;
    }

    /// <summary>
    /// Turns an empty or null list into null, so the persisted batch never holds empty lists.
    /// </summary>
    private static List<T>? NullIfEmpty<T>(List<T>? source)
        => source is { Count: > 0 } ? source : null;

    /// <summary>
    /// Yields null when the source is empty and throws on a null element, just like
    /// AppendMappedItems.
    /// </summary>
    private static List<TTarget>? MapIfAny<TSource, TTarget>(
        IReadOnlyList<TSource> source,
        Func<TSource, TTarget> map)
    {
        List<TTarget>? items = null;
        AppendMappedItems(ref items, source, map);
        return items;
    }

    /// <summary>
    /// Same as MapIfAny, except that it returns an empty list instead of null.
    /// </summary>
    private static List<TTarget> MapList<TSource, TTarget>(
        IReadOnlyList<TSource> source,
        Func<TSource, TTarget> map)
        => MapIfAny(source, map) ?? new List<TTarget>();

    /// <summary>
    /// Uses a single hash lookup. A missing key is added with a null slot, which is then filled
    /// through the ref. The dictionary must not change between getting the ref and assigning it.
    /// </summary>
    private static List<TValue> GetOrCreateList<TValue>(
        Dictionary<string, List<TValue>> source,
        string key)
    {
        ref var items = ref CollectionsMarshal.GetValueRefOrAddDefault(source, key, out _);
        return items ??= new List<TValue>();
    }

    /// <summary>
    /// The caller must hold _recoverJournalSyncRoot. The session is created once and reused, while
    /// the stage-measurement callback and the buffer-retain size are refreshed on every call. The
    /// buffer-retain size comes from the store's own tune plan, then from the boot runtime tune
    /// plan, then defaults to 65536 bytes.
    /// </summary>
    private RecoverJournalSession GetRecoverJournalSessionNoLock()
    {
        EnsureRecoverStoreDirectory();
        EnsureRecoverWriterLock();
        var session = _recoverJournalSession ??= new RecoverJournalSession(_recoverJournalPath);
        session.MeasureStage = MeasureStage is null ? null : ReportStage;
        session.BufferRetainBytes = Volatile.Read(ref _storeTunePlan)?.DataStoreJournalBufferRetainBytes
            ?? DataService.BootService.RuntimeTunePlan?.DataStoreJournalBufferRetainBytes
            ?? (64 * 1024);
        return session;
    }

    /// <summary>
    /// The time spent waiting for the lock is recorded as "wal.lock" before the action runs inside
    /// the lock.
    /// </summary>
    private TResult UseRecoverJournal<TResult>(Func<RecoverJournalSession, TResult> action)
    {
        var lockSw = MeasureStart();
        lock (_recoverJournalSyncRoot)
        {
            MeasureEnd("wal.lock", lockSw);
            return action(GetRecoverJournalSessionNoLock());
        }
    }

    /// <summary>
    /// Also clears _recentPayload, so the next UseRecoverJournal call starts with a freshly created
    /// session.
    /// </summary>
    private void DisposeRecoverJournalSession()
    {
        lock (_recoverJournalSyncRoot)
        {
            _recoverJournalSession?.Dispose();
            _recoverJournalSession = null;
            _recentPayload = null;
        }
    }

    /// <summary>
    /// Makes up to 3 attempts. An IOException on attempts 1 and 2 is logged and retried after a
    /// delay. On attempt 3, and for any other exception, the error goes to the general catch and is
    /// wrapped in InvalidDataException. Cancellation checked at the top of each attempt is not
    /// wrapped.
    /// </summary>
    private async Task<int> LoadRecoverQueueFromJournalAsync(
        string journalPath,
        CancellationToken cancellationToken)
    {
        for (var attempt = 1; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return LoadRecoverQueueFromJournalCore(ResolveRecoverJournalPath(journalPath));
            }
            catch (IOException exception) when (attempt < 3)
            {
                DataService.BootService.Logger.LogWarning(exception, "加载预写日志恢复文件遇到临时 IO 异常，准备重试：次数[{Attempt}/{MaxAttempts}] 延迟[{Delay}ms]。", attempt, 3, RecoverJournalLoadRetryDelayMilliseconds);
                await Task.Delay(RecoverJournalLoadRetryDelayMilliseconds, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                DataService.BootService.Logger.LogError(exception, "加载预写日志恢复文件失败。");
                throw new InvalidDataException("加载预写日志恢复文件失败。", exception);
            }
        }
    }

    /// <summary>
    /// A .tmp snapshot is used only when the main journal is missing. If the snapshot fails
    /// validation, it stays on disk and the missing main path is returned, which
    /// LoadRecoverQueueFromJournalCore treats as an empty journal. IO errors are not caught here,
    /// so they reach the caller's retry loop.
    /// </summary>
    private string ResolveRecoverJournalPath(string journalPath)
    {
        var temporaryPath = journalPath + ".tmp";
        if (File.Exists(journalPath) || !File.Exists(temporaryPath))
        {
            return journalPath;
        }
        try
        {
            // Enumerating to the end forces a full read and validation of every record. The
            // records themselves are discarded.
            foreach (var _ in ReadJournalRecords(temporaryPath, requireCompleteMarker: true, preserveEvidence: false))
            {
            }
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidDataException or InvalidOperationException or ArgumentException)
        {
            DataService.BootService.Logger.LogWarning(exception, "临时预写日志快照尚未具备可恢复条件，将保留并继续使用原日志：文件[{FilePath}]。", temporaryPath);
            return journalPath;
        }
        RecoverJournalSession.ReplaceJournal(temporaryPath, journalPath);
        DataService.BootService.Logger.LogInformation("已从有效临时快照恢复预写日志：文件[{FilePath}]。", temporaryPath);
        return journalPath;
    }

    /// <summary>
    /// The size limit is checked before the payload bytes are allocated. The length field counts
    /// UTF-8 bytes, not characters. For example, a 1000-byte payload has a 4-digit length, giving a
    /// fixed overhead of 5 + 4 + 1 + DefaultBatchQueueCapacity + 1 + 1. The digest is uppercase
    /// hex, which matches the byte-exact comparison in ValidateJournalFrame.
    /// </summary>
    internal static string EncodeJournalRecord(string json)
    {
        var payloadLength = Encoding.UTF8.GetByteCount(json);
        var integerLengthTextCount = payloadLength.ToString(CultureInfo.InvariantCulture).Length;
        var fixedFieldsCount = 5 + integerLengthTextCount + 1 + DefaultBatchQueueCapacity + 1 + 1;
        if (payloadLength > MaxJournalFrameBytes - fixedFieldsCount)
        {
            throw new InvalidDataException("WAL 单帧超过 64 MiB 上限。");
        }
        var bytes = Encoding.UTF8.GetBytes(json);
        var digest = Convert.ToHexString(SHA256.HashData(bytes));
        return $"WELBEZO1|{bytes.Length}|{digest}|{json}";
    }

    /// <summary>
    /// The frame is checked first. A version-2 frame carries a header holding Brotli data, which is
    /// decompressed and deserialized into the batch. The header must then match the batch. Every
    /// batch must have schema version 3, 4 or 5, a non-blank idempotency key, a positive sequence
    /// and a defined stage. A stage-only batch also needs version 4 or higher, must not be deleted,
    /// must be at the Applied stage and must carry no payload.
    /// </summary>
    private PersistedDataBatch DecodeJournalRecord(ReadOnlySpan<byte> frame)
    {
        var payload = ValidateJournalFrame(frame);
        PersistedDataBatch? batch;
        if (frame.StartsWith("WELBEZO2|"u8))
        {
            var compressedBatch = JsonSerializer.Deserialize<CompressedRecoverFrame>(payload, _recoverSerializerOptions)
                ?? throw new InvalidDataException("WAL 压缩帧为空。");
            if (compressedBatch.UncompressedLength <= 0
                || compressedBatch.UncompressedLength > MaxJournalFrameBytes - 81
                || compressedBatch.Brotli.IsEmpty
                || compressedBatch.IsDeleted
                || compressedBatch.IsStageOnly)
            {
                throw new InvalidDataException("WAL 压缩帧长度或类型非法。");
            }
            // One extra byte is rented and offered to the decoder. Output longer than the declared
            // length then shows up as written != UncompressedLength instead of being cut silently.
            var buffer = ArrayPool<byte>.Shared.Rent(compressedBatch.UncompressedLength + 1);
            try
            {
                using var decoder = new BrotliDecoder();
                if (decoder.Decompress(compressedBatch.Brotli.Span, buffer.AsSpan(0, compressedBatch.UncompressedLength + 1), out var consumed, out var written) != OperationStatus.Done
                    || consumed != compressedBatch.Brotli.Length || written != compressedBatch.UncompressedLength)
                {
                    throw new InvalidDataException("WAL 压缩载荷截断、超限或包含尾随数据。");
                }
                batch = JsonSerializer.Deserialize<PersistedDataBatch>(buffer.AsSpan(0, written), _recoverSerializerOptions);
                if (batch is null || !compressedBatch.Matches(batch))
                {
                    throw new InvalidDataException("WAL 压缩帧头与载荷不一致。");
                }
            }
            finally
            {
                // The pooled buffer is returned even when an exception is thrown. Deserialization
                // has already finished by this point.
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
        else
        {
            batch = JsonSerializer.Deserialize<PersistedDataBatch>(payload, _recoverSerializerOptions);
        }
        if (batch is null)
        {
            throw new NotSupportedException("未知或非法 WAL 载荷版本、序列、幂等键或恢复阶段。");
        }
        var schemaVersion = batch.SchemaVersion;
        var valid = (schemaVersion == 3 || schemaVersion == 4 || schemaVersion == 5) &&
            !string.IsNullOrWhiteSpace(batch.IdempotencyKey) &&
            batch.Sequence > 0 &&
            Enum.IsDefined(typeof(RecoverBatchStage), batch.RecoverStage) &&
            (!batch.IsStageOnly || (
                batch.SchemaVersion >= 4 &&
                !batch.IsDeleted &&
                batch.RecoverStage == RecoverBatchStage.Applied &&
                !batch.HasPayload));
        return valid ? batch : throw new NotSupportedException("未知或非法 WAL 载荷版本、序列、幂等键或恢复阶段。");
    }

    /// <summary>
    /// Splits the frame into tag, length, checksum and payload. Everything after the third
    /// separator counts as payload, so extra bytes fail the length check. NumberStyles.None rejects
    /// signs and whitespace in the length. For example, a payload of "{}" must have length 2. The
    /// checksum must be exactly DefaultBatchQueueCapacity bytes of uppercase hex, so a lowercase
    /// digest is rejected.
    /// </summary>
    private static ReadOnlySpan<byte> ValidateJournalFrame(ReadOnlySpan<byte> frame)
    {
        var separator = frame.IndexOf((byte)'|');
        if (separator <= 0 ||
            (!frame[..separator].SequenceEqual("WELBEZO1"u8) &&
             !frame[..separator].SequenceEqual("WELBEZO2"u8)))
        {
            throw new NotSupportedException("未知 WAL 帧格式。");
        }
        var rest = frame[(separator + 1)..];
        var lengthSeparator = rest.IndexOf((byte)'|');
        if (lengthSeparator <= 0)
        {
            throw new NotSupportedException("未知 WAL 帧格式。");
        }
        if (!int.TryParse(rest[..lengthSeparator], NumberStyles.None, CultureInfo.InvariantCulture, out var bytesLength))
        {
            throw new InvalidDataException("WAL 帧长度或 SHA256 校验失败。");
        }
        rest = rest[(lengthSeparator + 1)..];
        var checksumSeparator = rest.IndexOf((byte)'|');
        if (checksumSeparator <= 0)
        {
            throw new NotSupportedException("未知 WAL 帧格式。");
        }
        var actualChecksum = rest[..checksumSeparator];
        var payload = rest[(checksumSeparator + 1)..];
        if (bytesLength != payload.Length || actualChecksum.Length != DefaultBatchQueueCapacity)
        {
            throw new InvalidDataException("WAL 帧长度或 SHA256 校验失败。");
        }
        // Both digest buffers live on the stack, so checking each frame allocates nothing on the
        // heap.
        Span<byte> digestBytes = stackalloc byte[32];
        Span<byte> digestCharacters = stackalloc byte[DefaultBatchQueueCapacity];
        SHA256.HashData(payload, digestBytes);
        _ = Convert.TryToHexString(digestBytes, digestCharacters, out _);
        return actualChecksum.SequenceEqual(digestCharacters) ? payload : throw new InvalidDataException("WAL 帧长度或 SHA256 校验失败。");
    }

    /// <summary>
    /// Copies the whole journal into a sibling file with a unique suffix. CreateNew never
    /// overwrites an existing file. The copy is flushed before its path is returned for use in the
    /// error message. The source is shared for write and delete, so other handles on the journal
    /// are not blocked.
    /// </summary>
    private static string PreserveJournalEvidence(string path, Action<string, double>? measure = null)
    {
        var evidencePath = $"{path}.evidence-{Guid.NewGuid():N}";
        using (var source = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete))
        using (var evidence = new FileStream(
            evidencePath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.Read))
        {
            source.CopyTo(evidence);
            FlushJournal(evidence, "wal.evidence.fsync", measure);
            return evidencePath;
        }
    }

    /// <summary>
    /// Scans backward in 4096-byte blocks for the last newline and truncates just after it. If
    /// there is no newline, the file becomes empty. For example, with a length of 10000 and the
    /// last newline at 9000, the first block (5904 to 10000) contains it, so cutLength is 9001. If
    /// the file already ends with a newline, nothing is removed.
    /// </summary>
    private static void DiscardJournalTail(string path, Action<string, double>? measure = null)
    {
        using (var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.ReadWrite,
            FileShare.ReadWrite | FileShare.Delete))
        {
            const int BlockSize = 4096;
            Span<byte> block = stackalloc byte[BlockSize];
            var cutLength = stream.Length;
            while (cutLength > 0)
            {
                var start = Math.Max(0L, cutLength - BlockSize);
                stream.Position = start;
                var current = block[..(int)(cutLength - start)];
                stream.ReadExactly(current);
                var newLine = current.LastIndexOf((byte)'\n');
                if (newLine >= 0)
                {
                    cutLength = start + newLine + 1;
                    break;
                }
                cutLength = start;
            }
            stream.SetLength(cutLength);
            FlushJournal(stream, "wal.tail.fsync", measure);
        }
    }

    /// <summary>
    /// Works lazily: each raw frame is decoded to text only as the sequence is enumerated, and its
    /// completion flag is passed through.
    /// </summary>
    internal static IEnumerable<(string Line, bool Complete)> ReadJournalLines(
        Stream stream,
        int limit = MaxJournalFrameBytes)
        => ReadJournalRawFrames(stream, limit)
        .Select(frame => (JournalEncoding.GetString(frame.Bytes.Span), frame.Complete));

    /// <summary>
    /// Resets the recover state first, so a reload never mixes with earlier entries. A missing
    /// journal therefore also yields an empty queue and returns 0. The return value is the number
    /// of batches left in recover order after replay.
    /// </summary>
    private int LoadRecoverQueueFromJournalCore(string journalPath)
    {
        ResetRecoverStateNoLock();
        long maxSequence = 0;
        long maxCompletedSequence = 0;
        if (string.IsNullOrWhiteSpace(journalPath) || !File.Exists(journalPath))
        {
            return 0;
        }

        foreach (var entry in ReadJournalRecords(journalPath, requireCompleteMarker: false, preserveEvidence: true))
        {
            // The sequence is tracked before the entry is applied, so entries that are not applied
            // still advance the next sequence.
            TrackRecoverJournalEntry(entry, ref maxSequence);
            try
            {
                if (!TryApplyRecoverJournalEntryNoLock(entry, ref maxCompletedSequence))
                {
                    // An entry that is read but not applied leaves the store in need of a rewrite,
                    // so it is marked dirty.
                    MarkRecoverStoreDirty();
                }
            }
            catch (Exception exception) when (exception is ArgumentException
                or InvalidOperationException or NullReferenceException)
            {
                // Only these exception types count as unrecoverable payloads. The journal is
                // copied aside before the load stops, so the failing bytes are kept.
                var evidencePath = PreserveJournalEvidence(journalPath,
                    MeasureStage is null ? null : ReportStage);
                throw new InvalidDataException(
                    $"WAL 载荷无法恢复，停止恢复；原始证据：{evidencePath}。", exception);
            }
        }
        // The counters are updated only when positive, so an empty journal leaves them unchanged.
        if (maxCompletedSequence > 0)
        {
            UpdateLastFlushedSequence(maxCompletedSequence);
        }
        if (maxSequence > 0)
        {
            UpdateNextSequence(maxSequence);
        }
        // Every key in the order list must exist in _recoverBatchByIdempotency. Otherwise the
        // indexer throws KeyNotFoundException.
        foreach (var order in _recoverBatchOrder)
        {
            TrackAcceptedBatch(_recoverBatchByIdempotency[order.IdempotencyKey].Header);
        }
        return _recoverBatchOrder.Count;
    }

    /// <summary>
    /// Counts every record that was read, whether or not it was applied.
    /// </summary>
    private void TrackRecoverJournalEntry(PersistedDataBatch entry, ref long maxSequence)
    {
        _recoverJournalEntryCount++;
        maxSequence = Math.Max(maxSequence, entry.Sequence);
    }
}
