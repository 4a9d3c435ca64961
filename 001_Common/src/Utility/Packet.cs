/*
 * Reassembles frames from a byte stream that arrives in arbitrary pieces, keeping unconsumed bytes
 * in a growable buffer between calls. Parse appends input in chunks of at most maxPacketSize, and
 * after each chunk ExtractPackets scans from _offset. Each frame begins at a start flag, or at the
 * current position when there is none. Its end is found either by trying the valid lengths,
 * longest first and checked against the end flag, or by searching for the end flag or the next
 * start flag. Bytes that cannot begin a frame are skipped, an unfinished frame waits for more
 * data, and Flush hands back the unread tail before resetting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Net.Utility
{
    /// <summary>
    /// 基于起始标志、结束标志或合法长度的帧解析器。
    /// </summary>
    public sealed class Packet
    {
        /// <summary>
        /// Empty when not supplied; an empty start flag lets a frame begin at the current scan
        /// position.
        /// </summary>
        private readonly ReadOnlyMemory<byte> _startFlag;
        private readonly ReadOnlyMemory<byte> _endFlag;
        /// <summary>
        /// Distinct and sorted longest first, so TryFindEndByValidLengths tries longer frames
        /// before shorter ones.
        /// </summary>
        private readonly int[] _validLengths;
        private readonly int _initialBufferSize;
        private readonly int _maxPacketSize;

        // 缓存最大与最小合法长度，作为解析时的范围防护
        private readonly int _maxValidLength;
        /// <summary>
        /// The shortest length decides when too few bytes are buffered to try any length; both
        /// values are 0 when no lengths are given.
        /// </summary>
        private readonly int _minValidLength;

        /// <summary>
        /// Grows by doubling for large appends and returns to the initial size once the live data
        /// fits again.
        /// </summary>
        private byte[] _buffer;
        private int _length = 0; // [_offset, _length) 是尚未处理的有效数据
        private int _offset = 0;

        /// <summary>
        /// 初始化 Packet 解析器的一个新实例。
        /// </summary>
        /// <param name="startFlag">完整帧的起始标志。如果无起始标志，可传空数组。</param>
        /// <param name="endFlag">完整帧的结束标志。如果使用 validLengths 模式或无结束标志，可传空数组。</param>
        /// <param name="validLengths">合法的完整帧总长度集合（字节数）。每项必须大于零且不超过 maxPacketSize。</param>
        /// <param name="maxPacketSize">单个完整帧的最大长度（字节数），必须大于零。</param>
        /// <param name="initBufferSize">初始缓冲区大小（字节数），必须大于零。</param>
        /// <exception cref="ArgumentException">
        /// 1. 未提供任何分隔方式：startFlag、endFlag 和 validLengths 必须至少提供一个。<br/>
        /// 2. maxPacketSize 或 initBufferSize 小于等于零。<br/>
        /// 3. validLengths 集合中的任何一项小于等于零或大于 maxPacketSize。
        /// </exception>
        public Packet(
            byte[]? startFlag = null,
            byte[]? endFlag = null,
            int[]? validLengths = null,
            int maxPacketSize = 65536,
            int initBufferSize = 8192)
        {
            _startFlag = startFlag ?? [];
            _endFlag = endFlag ?? [];
            // Example: {4, 8, 4} becomes {8, 4}, giving a maximum of 8 and a minimum of 4.
            _validLengths = [.. System.Linq.Enumerable.OrderByDescending((validLengths ?? [])
            .Distinct(), x => x)];
            _maxValidLength = _validLengths.Length != 0 ? _validLengths[0] : 0;
            _minValidLength = _validLengths.Length != 0 ? _validLengths[^1] : 0;
            _maxPacketSize = maxPacketSize;
            // The clamp keeps this allocation valid even though a non-positive initBufferSize is
            // rejected by the checks that follow.
            _initialBufferSize = Math.Max(initBufferSize, 1);
            _buffer = new byte[_initialBufferSize];

            // At least one way to delimit frames is required. An end flag alone is enough; frames
            // then start wherever the previous one ended.
            if (_startFlag.IsEmpty && _endFlag.IsEmpty && _validLengths.Length == 0)
            {
                throw new ArgumentException("必须至少提供起始标志、结束标志或有效长度之一。");
            }

            if (_maxPacketSize <= 0)
            {
                throw new ArgumentException("maxPacketSize 必须大于零。", nameof(maxPacketSize));
            }

            if (initBufferSize <= 0)
            {
                throw new ArgumentException("initBufferSize 必须大于零。", nameof(initBufferSize));
            }

            // Every length must fit within maxPacketSize, because extraction drops longer frames
            // anyway.
            if (_validLengths.Any(l => l <= 0 || l > _maxPacketSize))
            {
                throw new ArgumentException("validLengths 集合项必须大于零且小于等于 _maxPacketSize。", nameof(validLengths));
            }
        }

        /// <summary>
        /// 解析并处理接收到的字节数据流。在遇到异常或损坏数据时，
        /// 会自动滑动解析窗口并跳过非法字符，自我修复解析进度。
        /// </summary>
        /// <param name="data">接收到的字节流。</param>
        /// <returns>解析并过滤后的完整包列表，如果没有新包则返回空列表。</returns>
        public List<byte[]> Parse(ReadOnlySpan<byte> data)
        {
            // Empty input returns an empty list without touching the buffer.
            if (data.IsEmpty)
            {
                return [];
            }

            var packets = new List<byte[]>();
            while (!data.IsEmpty)
            {
                // Example: maxPacketSize 4 and 10 input bytes are appended as 4, 4 and 2 bytes,
                // extracting after each piece, so one append never adds more than maxPacketSize
                // bytes.
                int chunkLength = Math.Min(data.Length, _maxPacketSize);
                AppendChunk(data[..chunkLength]);
                packets.AddRange(ExtractPackets());
                data = data[chunkLength..];
            }

            return packets;
        }

        /// <summary>
        /// 彻底清空缓冲区并返回尚未解析的残留数据。
        /// 用于连接关闭时回收尾部可能包含的不完整报文。
        /// </summary>
        public byte[] Flush()
        {
            // Nothing unread: reset and return an empty array.
            if (_offset >= _length)
            {
                Reset();
                return [];
            }

            int count = _length - _offset;
            byte[] result = new byte[count];
            // Returns a copy of the bytes from _offset to _length, which may hold a partial frame
            // or a possible start-flag prefix, then resets.
            _buffer.AsSpan(_offset, count).CopyTo(result);
            Reset();
            return result;
        }

        /// <summary>
        /// 清除缓冲区数据。
        /// </summary>
        public void Reset()
        {
            _length = 0;
            _offset = 0;
            // A buffer that grew is replaced by a new one of the initial size; one that did not
            // grow is reused as it is.
            if (_buffer.Length > _initialBufferSize)
            {
                _buffer = new byte[_initialBufferSize];
            }
        }

        private void AppendChunk(ReadOnlySpan<byte> data)
        {
            EnsureCapacityForAppend(data.Length);
            // EnsureCapacityForAppend leaves live data starting at index 0 with room after
            // _length, so the chunk goes straight there.
            data.CopyTo(_buffer.AsSpan(_length));
            _length += data.Length;
        }

        /// <summary>
        /// 确保缓冲区有足够的空间至少可以再容纳 extra 字节。
        /// </summary>
        private void EnsureCapacityForAppend(int extra)
        {
            // Bytes not yet consumed, from _offset up to _length.
            int remaining = _length - _offset;

            // 1. 优先整理并手术式裁剪死数据（永远不增长大小）
            if (_offset > 0 && remaining + extra <= _buffer.Length)
            {
                if (remaining > 0)
                {
                    _buffer.AsSpan(_offset, remaining).CopyTo(_buffer);
                }

                _length = remaining;
                _offset = 0;
            }

            // Whatever the first block decided, unread data starts at index 0 from here on, which
            // the trim and growth below rely on.
            if (_offset > 0)
            {
                if (remaining > 0)
                {
                    _buffer.AsSpan(_offset, remaining).CopyTo(_buffer);
                }

                _length = remaining;
                _offset = 0;
            }

            // 2. 防超限 DoS：如果发送超大包，手术式裁剪保留当前时机更佳的后半段
            if (remaining >= _maxPacketSize)
            {
                // If unread data already reaches maxPacketSize, only its last maxPacketSize - 1
                // bytes are kept. Example: maxPacketSize 10 with 12 unread bytes keeps bytes 3 to
                // 11; with maxPacketSize 1 nothing is kept.
                int keepLength = Math.Max(_maxPacketSize - 1, 0);
                if (keepLength == 0)
                {
                    Reset();
                    remaining = 0;
                }
                else
                {
                    // 保留 endFlag 端、或者收发双方已经在同步边缘流动的尾部
                    int srcStart = remaining - keepLength;
                    _buffer.AsSpan(srcStart, keepLength).CopyTo(_buffer);
                    _length = keepLength;
                    remaining = keepLength;
                }
            }

            // 3. 如果 extra 依然装不下，执行扩容（解决 extra 大于 _buffer.Length 的极端情况）
            int required = remaining + extra;
            if (required <= _buffer.Length)
            {
                return;
            }

            // Capacity doubles until the data fits, and checked turns an overflow into
            // OverflowException. Example: an 8192-byte buffer with 100 unread and 65536 extra
            // bytes needs 65636 and grows to 131072.
            int newCapacity = _buffer.Length;
            while (newCapacity < required)
            {
                newCapacity = checked(newCapacity * 2);
            }

            var newBuffer = new byte[newCapacity];
            // The offset is already 0 here, so this copies the unread data to the front of the new
            // buffer.
            remaining = _length - _offset;
            if (remaining > 0)
            {
                _buffer.AsSpan(_offset, remaining).CopyTo(newBuffer);
            }

            _buffer = newBuffer;
            _length = remaining;
            _offset = 0;
        }

        /// <summary>
        /// 核心解析引擎：手术式挑拣与基于 validLengths 的直解。
        /// </summary>
        private List<byte[]> ExtractPackets()
        {
            var result = new List<byte[]>();

            // 缓存当前缓冲区的有效视图（[0, _length) 之间）
            var span = _buffer.AsSpan(0, _length);
            // Scanning starts at the first unread byte; span covers every buffered byte, so all
            // indices stay absolute.
            int searchOffset = _offset;

            while (searchOffset < _length)
            {
                var searchSpan = span[searchOffset..];

                // With an empty start flag this always succeeds at relative index 0.
                if (!TryFindPacketStart(searchSpan, out int relativeStartIndex))
                {
                    // 没有找到起始标志。
                    // 安全丢弃：保留末尾可能构成不完整起始标志的字节。
                    int skipBack = Math.Max(0, _startFlag.Length - 1);
                    // Keeps the last startFlag.Length - 1 bytes, which may be the front of a flag
                    // split across appends. Example: a 3-byte flag keeps 2 bytes and discards the
                    // rest.
                    int discardLen = Math.Max(0, searchSpan.Length - skipBack);
                    searchOffset += discardLen;
                    break;
                }

                // 找到了起始标志的绝对坐标（在 _buffer 中的绝对下标）
                int startAbs = searchOffset + relativeStartIndex;

                // 验证这个起始标志是否足够（确保起始标志本身完整）
                int startFlagEnd = startAbs + _startFlag.Length;
                // Guards against a start flag that runs past the buffered data; the scan then
                // waits at that flag for more bytes.
                if (startFlagEnd > _length)
                {
                    // 起始标志不完整，保留该下标等待未来数据追加
                    searchOffset = startAbs;
                    break;
                }

                // 向后搜索结束标志，并在搜索时引入长度约束
                var contentSpan = span[startFlagEnd..];
                // contentSpan begins right after the start flag; on success endAbs is the
                // absolute, exclusive end of the frame.
                if (TryFindPacketEnd(contentSpan, startAbs, _length, out int endAbs))
                {
                    // 成功框出；endAbs 是完整包的末尾偏移（绝对下标）
                    int totalLen = endAbs - startAbs;
                    if (totalLen <= 0)
                    {
                        searchOffset = startAbs + 1;
                        continue;
                    }

                    // A frame longer than maxPacketSize is dropped, and the scan resumes one byte
                    // after its start to look for a later start.
                    if (totalLen > _maxPacketSize)
                    {
                        searchOffset = startAbs + 1;
                        continue;
                    }

                    // Each frame is copied into its own array with both flags included, so later
                    // buffer moves cannot change it.
                    byte[] packet = new byte[totalLen];
                    _buffer.AsSpan(startAbs, totalLen).CopyTo(packet);
                    result.Add(packet);

                    // 进度推进到下一次起点，不留空洞
                    searchOffset = endAbs;
                }
                else
                {
                    // 没找到结束标志所处的完整位置。
                    int requiredLength = _validLengths.Length > 0 ? _maxValidLength : _maxPacketSize;

                    // No end yet. If more bytes follow this start than the longest allowed frame,
                    // the start is abandoned and the scan moves one byte on; otherwise the frame
                    // may still complete and the scan stops here. Example: with a longest valid
                    // length of 8, 9 bytes after the start skip it, while 6 bytes wait.
                    if (_length - startAbs > requiredLength)
                    {
                        // 已接收数据已经超过了当前起始位置之后的极限可能长度，判定为该位置不是合法包头
                        searchOffset = startAbs + 1;
                    }
                    else
                    {
                        // 保留从起始标志开始的这段数据，等待外界追加新数据
                        searchOffset = startAbs;
                        break;
                    }
                }
            }

            // Everything before searchOffset counts as consumed, including skipped bytes.
            _offset = searchOffset;
            CompactIfNeeded();

            return result;
        }

        /// <summary>
        /// 尝试在给定的内部物理视图里定位起始标志
        /// </summary>
        private bool TryFindPacketStart(ReadOnlySpan<byte> span, out int startIndex)
        {
            if (_startFlag.IsEmpty)
            {
                startIndex = 0;
                return true;
            }

            // Finds the first full occurrence only; a flag cut off at the end is kept by the
            // discard rule in ExtractPackets.
            startIndex = span.IndexOf(_startFlag.Span);
            return startIndex >= 0;
        }

        /// <summary>
        /// 在给定的缓冲区视图中，以“绝对地址 -> 间接偏移”方式解析出结束标志所在的绝对下标。
        /// </summary>
        private bool TryFindPacketEnd(ReadOnlySpan<byte> contentSpan, int startAbs, int bufLen, out int endAbs)
        {
            endAbs = -1;

            // 模式一：有合法包长列表（validLengths）
            if (_validLengths.Length > 0)
            {
                // With valid lengths, the end flag is only checked at fixed positions and never
                // searched for.
                return TryFindEndByValidLengths(contentSpan, startAbs, bufLen, out endAbs);
            }

            // 模式二：传统的全局 Flag 搜索模式
            return TryFindEndByFlags(contentSpan, startAbs, out endAbs);
        }

        /// <summary>
        /// 在合法包长列表中执行真正的逐一匹配与精确跳跃。
        /// </summary>
        private bool TryFindEndByValidLengths(ReadOnlySpan<byte> contentSpan, int startAbs, int bufLen, out int endAbs)
        {
            endAbs = -1;
            // With too few bytes for even the shortest length, this reports not found so the
            // caller waits or skips.
            if (_minValidLength > 0 && startAbs + _minValidLength > bufLen)
            {
                return false;
            }

            int startFlagLength = _startFlag.Length;
            int endFlagLength = _endFlag.Length;

            // 循环集合里的每种合法长度可能性
            foreach (int validLength in _validLengths)
            {
                // Lengths not yet fully buffered are passed over, so a shorter one can match
                // first. Example: lengths {8, 4} with 6 bytes buffered from the start try only 4.
                if (startAbs + validLength > bufLen)
                {
                    continue;
                }

                // Without an end flag, the first length that fits wins; since lengths are sorted
                // longest first, that is the longest fully buffered one.
                if (!_endFlag.IsEmpty)
                {
                    // 根据包长特征，直接跳转定位结束标志的绝对地址
                    // 理论绝对坐标： startAbs + validLength - _endFlag.Length
                    // 对齐到当前视图：
                    int relativeEndFlagIndex = validLength - startFlagLength - endFlagLength;
                    // The offset is counted from the end of the start flag. Example: a 2-byte
                    // start flag, 1-byte end flag and length 10 check the end flag at content
                    // index 7, which is start + 9, and the frame ends at start + 10. Offsets
                    // outside the content are skipped.
                    if (relativeEndFlagIndex < 0 || relativeEndFlagIndex > contentSpan.Length - endFlagLength)
                    {
                        continue;
                    }

                    var endFlagCandidate = contentSpan.Slice(relativeEndFlagIndex, endFlagLength);

                    // 验证跳转落点是否真的铭刻着结束标志
                    if (endFlagCandidate.SequenceEqual(_endFlag.Span))
                    {
                        endAbs = startAbs + validLength;
                        return true;
                    }
                }
                else
                {
                    // 没有结束标志的情况下，只要数据足够该合法包长，即视为合法包
                    endAbs = startAbs + validLength;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 基于传统的分隔符搜索。
        /// </summary>
        private bool TryFindEndByFlags(ReadOnlySpan<byte> contentSpan, int startAbs, out int endAbs)
        {
            endAbs = -1;
            if (!_endFlag.IsEmpty)
            {
                // The first end flag after the start flag closes the frame, and the end index
                // includes that flag. Example: a 2-byte start flag at 0 and a 1-byte end flag at
                // content index 5 give endAbs 0 + 2 + 5 + 1 = 8.
                int endFlagIndex = contentSpan.IndexOf(_endFlag.Span);
                if (endFlagIndex >= 0)
                {
                    // 转为绝对坐标
                    endAbs = startAbs + _startFlag.Length + endFlagIndex + _endFlag.Length;
                    return true;
                }

                return false;
            }
            else
            {
                // 只有起始标志，寻找下一个起始标志作为当前包的结尾
                if (!_startFlag.IsEmpty)
                {
                    // With only a start flag, a frame runs up to the next start flag, which is
                    // left to begin the next frame. The last frame stays buffered until another
                    // start flag arrives or Flush is called.
                    int nextStart = contentSpan.IndexOf(_startFlag.Span);
                    if (nextStart >= 0)
                    {
                        endAbs = startAbs + _startFlag.Length + nextStart;
                        return true;
                    }

                    return false;
                }

                return false;
            }
        }

        /// <summary>
        /// 紧缩有效数据。
        /// </summary>
        private void CompactIfNeeded()
        {
            // Nothing consumed: data is already at index 0, so only shrinking is considered.
            if (_offset == 0)
            {
                ShrinkBufferIfNeeded(_length);
                return;
            }

            int remaining = _length - _offset;
            if (remaining == 0)
            {
                // All bytes consumed: Reset empties the state and also drops a grown buffer.
                Reset();
                return;
            }

            // Copying is skipped while the consumed prefix is under a quarter of the buffer.
            // Example: an 8192-byte buffer compacts once _offset reaches 2048.
            if (_offset < _buffer.Length / 4)
            {
                return;
            }

            _buffer.AsSpan(_offset, remaining).CopyTo(_buffer);
            _length = remaining;
            _offset = 0;
            ShrinkBufferIfNeeded(remaining);
        }

        /// <summary>
        /// 缩容。
        /// </summary>
        private void ShrinkBufferIfNeeded(int remaining)
        {
            // A buffer is replaced only when it is larger than the initial size and the live bytes
            // fit in that size; callers ensure live data starts at index 0, which the copy below
            // assumes.
            if (_buffer.Length <= _initialBufferSize)
            {
                return;
            }

            if (remaining > _initialBufferSize)
            {
                return;
            }

            var newBuffer = new byte[_initialBufferSize];
            if (remaining > 0)
            {
                _buffer.AsSpan(0, remaining).CopyTo(newBuffer);
            }

            _buffer = newBuffer;
        }
    }
}
