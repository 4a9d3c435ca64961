/*
 * Maps AvoidEntity to the data_avoid table with snake_case columns, an optional node link that
 * survives node deletion, and a unique code.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace WELBEZO.Data.Entities.Data.Types;

public class AvoidEntityType : AuditEntityType<AvoidEntity>
{
    public override void Configure(EntityTypeBuilder<AvoidEntity> builder)
    {
        // Runs the shared AuditEntityType mapping first, so the settings below are added on top of
        // it.
        base.Configure(builder);

        builder.ToTable("data_avoid");

        builder.Property(x => x.NodeId).HasColumnName("node_id").HasColumnType("varchar(50)");
        builder.Property(x => x.Code).HasColumnName("code").HasColumnType("varchar(50)").IsRequired();
        builder.Property(x => x.Name).HasColumnName("name").HasColumnType("varchar(50)");
        builder.Property(x => x.State).HasColumnName("state").HasColumnType("varchar(50)").IsRequired();

        // Deleting a node keeps its avoid points and sets their NodeId to null instead of removing
        // them.
        builder.HasOne(x => x.Node).WithMany(x => x.Avoids).HasForeignKey(x => x.NodeId).OnDelete(DeleteBehavior.SetNull);

        builder.HasIndex(x => x.NodeId);
        // Code must be unique across all avoid rows, so inserting a duplicate code fails in the
        // database.
        builder.HasIndex(x => x.Code).IsUnique();
    }
}
