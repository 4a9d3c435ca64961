/*
 * Maps per-factsheet array-length limits to the factsheet_max_array_lens table, with one required
 * int4 column for each limit. The limits cover order, action, trajectory, state, error and
 * information arrays. Each row belongs to one protocol limits row through ProtocolLimitsId. That
 * one-to-one relationship and its cascade delete are declared in the protocol limits
 * configuration. base.Configure runs first, so the inherited mappings are in place before the
 * table-specific ones are added.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <inheritdoc />
public class MaxArrayLensEntityType : AuditEntityType<MaxArrayLensEntity>
{
    /// <inheritdoc />
    public override void Configure(EntityTypeBuilder<MaxArrayLensEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("factsheet_max_array_lens");

        // ProtocolLimitsId is stored in a column named factsheet_id. The one-to-one foreign key
        // declared for MaxArrayLensEntity in the protocol limits configuration points at this
        // property.
        builder.Property(e => e.ProtocolLimitsId).HasColumnName("factsheet_id").HasColumnType("varchar(50)").IsRequired();
        // Every limit is a required int4, so each needs a value and must fit a 32-bit signed
        // integer.
        builder.Property(e => e.OrderNodes).HasColumnName("order_nodes").HasColumnType("int4").IsRequired();
        builder.Property(e => e.OrderEdges).HasColumnName("order_edges").HasColumnType("int4").IsRequired();
        builder.Property(e => e.NodeActions).HasColumnName("node_actions").HasColumnType("int4").IsRequired();
        builder.Property(e => e.EdgeActions).HasColumnName("edge_actions").HasColumnType("int4").IsRequired();
        builder.Property(e => e.ActionsActionsParameters).HasColumnName("actions_actions_parameters").HasColumnType("int4").IsRequired();
        builder.Property(e => e.InstantActions).HasColumnName("instant_actions").HasColumnType("int4").IsRequired();
        builder.Property(e => e.TrajectoryKnotVector).HasColumnName("trajectory_knot_vector").HasColumnType("int4").IsRequired();
        builder.Property(e => e.TrajectoryControlPoints).HasColumnName("trajectory_control_points").HasColumnType("int4").IsRequired();
        builder.Property(e => e.StateNodeStates).HasColumnName("state_node_states").HasColumnType("int4").IsRequired();
        builder.Property(e => e.StateEdgeStates).HasColumnName("state_edge_states").HasColumnType("int4").IsRequired();
        builder.Property(e => e.StateLoads).HasColumnName("state_loads").HasColumnType("int4").IsRequired();
        builder.Property(e => e.StateActionStates).HasColumnName("state_action_states").HasColumnType("int4").IsRequired();
        builder.Property(e => e.StateErrors).HasColumnName("state_errors").HasColumnType("int4").IsRequired();
        builder.Property(e => e.StateInformations).HasColumnName("state_informations").HasColumnType("int4").IsRequired();
        builder.Property(e => e.ErrorErrorReferences).HasColumnName("error_error_references").HasColumnType("int4").IsRequired();
        builder.Property(e => e.InformationsInfoReferences).HasColumnName("informations_info_references").HasColumnType("int4").IsRequired();

        // The unique index makes the database reject a second array-length row for the same
        // protocol limits row, which matches the one-to-one mapping.
        builder.HasIndex(e => e.ProtocolLimitsId).IsUnique();
    }
}
