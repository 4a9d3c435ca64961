/*
 * Protocol limits section of a factsheet, joining one-to-one records for string lengths, array
 * sizes and timing intervals, each keyed by ProtocolLimitsId.
 */
using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

public class ProtocolLimitsEntity : AuditEntity
{
    public required string FactsheetId { get; set; }

    //Navigation properties:
    public virtual FactsheetEntity? Factsheet { get; set; }

    public virtual MaxStringLensEntity? MaxStringLens { get; set; }

    public virtual MaxArrayLensEntity? MaxArrayLens { get; set; }

    public virtual TimingEntity? Timing { get; set; }
}
