/*
 * Relation between two cars, FromCar and ToCar, with a Count, mutual and finished flags, and
 * optional start and end times.
 */
using System;
using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;

namespace WELBEZO.Data.Entities.Data;

public class CarTrafficEntity : AuditEntity
{
    public required string FromCarId { get; set; }
    public required string ToCarId { get; set; }
    public int Count { get; set; }
    public bool IsMutual { get; set; }
    public bool IsFinish { get; set; }
    /// <summary>
    /// Nullable, so a time that has not been recorded reads as null.
    /// </summary>
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }

    public virtual CarEntity FromCar { get; set; }
    public virtual CarEntity ToCar { get; set; }
}
