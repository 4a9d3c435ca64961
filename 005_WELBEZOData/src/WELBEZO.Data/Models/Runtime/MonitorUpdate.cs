/*
 * Pairs a Snapshot with layout version, flags and positions; the array compares by reference.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading.Channels;

namespace WELBEZO.Data.Models.Runtime;

public sealed record MonitorUpdate(
    Snapshot Snapshot,
    long LayoutVersion,
    bool HasLayout,
    bool HasDetails,
    double[] Positions
);
