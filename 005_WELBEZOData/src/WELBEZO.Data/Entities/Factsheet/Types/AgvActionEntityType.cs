/*
 * Maps AgvActionEntity to the factsheet_agv_action table on top of the base audit mapping. It ties
 * each action to one ProtocolFeatures parent through a required foreign key and indexes that key.
 * Deleting the parent deletes its actions, so rows here never outlive their protocol-features row.
 */
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <summary>
/// EntityTypeBuilder default
/// </summary>
public class AgvActionEntityType : Common.Service.Entities.Types.AuditEntityType<AgvActionEntity> {
    public override void Configure(EntityTypeBuilder<AgvActionEntity> builder) {
        // Called before the table mapping so that settings made below override any the base type
        // makes for the same members.
        base.Configure(builder);

        // Table
        builder.ToTable("factsheet_agv_action");

        // Field
        builder.Property(e => e.ProtocolFeaturesId)
            .HasColumnName("protocol_features_id")
            .HasColumnType("varchar(50)")
            .IsRequired();
        builder.Property(e => e.ActionType)
            .HasColumnName("action_type")
            .HasColumnType("varchar(50)")
            .IsRequired();
        builder.Property(e => e.ActionDescription)
            .HasColumnName("action_description")
            .HasColumnType("varchar(50)");

        // Stored as PostgreSQL jsonb and NOT NULL, whereas ActionDescription above and
        // ResultDescription below have no IsRequired call.
        builder.Property(e => e.ActionScopes)
            .HasColumnName("action_scopes")
            .HasColumnType("jsonb")
            .IsRequired();
        builder.Property(e => e.ResultDescription)
            .HasColumnName("result_description")
            .HasColumnType("text");

        // Relationships
        builder.HasOne(e => e.ProtocolFeatures).WithMany(e => e.AgvActions).HasForeignKey(e => e.ProtocolFeaturesId).OnDelete(DeleteBehavior.Cascade);

        // Indices
        builder.HasIndex(e => e.ProtocolFeaturesId);
    }
}
