/*
 * Plain data classes that describe one edge of a map graph. An Edge carries its identifiers,
 * enable flag and small parts (width and one-way flag, code text, name, lock), plus an EdgeData
 * with its start and end node ids and motion limits. EdgeData also holds a Trajectory for the
 * edge's path and a list of Actions, each with key/value parameters. Extends gives free key/value
 * pairs.
 */
using WELBEZO.Data.Models.Order;

namespace WELBEZO.Data.Models.Map;

public class Action
{
    public required string ActionType { get; set; }
    public string? ActionId { get; set; }
    public string? ActionDescription { get; set; }
    public required string BlockingType { get; set; }
    public double SortNumber { get; set; }
    public ICollection<ActionParameter> ActionParameters { get; set; } = [];
}

public class ActionParameter
{
    public required string Key { get; set; }
    public string? Value { get; set; }
}

public class Code
{
    public required string Text { get; set; }
}

public class ControlPoint
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Weight { get; set; }
}

public class Edge
{
    public required string Id { get; set; }
    public required string Kind { get; set; }
    public required string Type { get; set; }

    public EdgeBase Base { get; set; }
    public Code Code { get; set; }
    /// <summary>
    /// Defaults to true, so a new edge counts as enabled unless this is set otherwise.
    /// </summary>
    public bool IsEnable { get; set; } = true;
    /// <summary>
    /// Base, Code, Name, Lock and Data have no initializer, so each stays null until assigned.
    /// </summary>
    public Name Name { get; set; }
    public Lock Lock { get; set; }
    public EdgeData Data { get; set; }
    /// <summary>
    /// Starts as an empty collection, so a new Edge can be iterated without a null check. Actions
    /// and ActionParameters work the same way.
    /// </summary>
    public ICollection<Extend> Extends { get; set; } = [];
}

public class EdgeBase
{
    public bool IsOneway { get; set; }
    public double Width { get; set; }
}

public class EdgeData
{
    public required string EdgeId { get; set; }
    public int SequenceId { get; set; }
    public string? EdgeDescription { get; set; }
    public bool Released { get; set; }

    /// <summary>
    /// Both ends are node ids, not node objects, and object initializers must set them because they
    /// are required.
    /// </summary>
    public required string StartNodeId { get; set; }
    public required string EndNodeId { get; set; }

    public double MaxSpeed { get; set; }
    public double MaxHeight { get; set; }
    public double MinHeight { get; set; }
    public double Orientation { get; set; }
    public string? OrientationType { get; set; }
    public string? Direction { get; set; }

    public bool RotationAllowed { get; set; }
    public double MaxRotationSpeed { get; set; }
    public double Length { get; set; }
    public Trajectory Trajectory { get; set; }
    public ICollection<Action> Actions { get; set; } = [];
}

public class Extend
{
    public required string Key { get; set; }
    public string? Value { get; set; }
}

public class Lock
{
    public bool Enable { get; set; }
}
