/*
 * Curve for one edge: polynomial Degree, a KnotVector and weighted ControlPoints, linked back to
 * its Edge through EdgeId.
 */
using WELBEZO.Data.Models.Map;
using System.Text.Json.Serialization;

namespace WELBEZO.Data.Models.Order;

public class Trajectory : Common.Service.Models.SyncModel
{
    public required string EdgeId { get; set; }
    public double Degree { get; set; }
    public double[] KnotVector { get; set; }

    public virtual Edge Edge { get; set; }
    public virtual ICollection<ControlPoint> ControlPoints { get; set; } = [];
}
