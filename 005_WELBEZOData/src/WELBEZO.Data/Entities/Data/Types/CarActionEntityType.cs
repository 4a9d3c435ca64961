/*
 * Maps CarActionEntity to data_car_action, tying every action to a required car type that owns it.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace WELBEZO.Data.Entities.Data.Types;

public class CarActionEntityType : AuditEntityType<CarActionEntity>
{
    public override void Configure(EntityTypeBuilder<CarActionEntity> builder)
    {
        // Runs the shared AuditEntityType mapping first, so the settings below are added on top of
        // it.
        base.Configure(builder);

        builder.ToTable("data_car_action");

        builder.Property(x => x.CarTypeId).HasColumnName("car_type_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(x => x.Code).HasColumnName("code").HasColumnType("varchar(50)").IsRequired();
        builder.Property(x => x.Name).HasColumnName("name").HasColumnType("varchar(50)");
        builder.Property(x => x.Message).HasColumnName("message").HasColumnType("text");

        // Deleting a car type also deletes all of its actions; because CarTypeId is required, an
        // action cannot exist without a type.
        builder.HasOne(x => x.CarType).WithMany(x => x.CarActions).HasForeignKey(x => x.CarTypeId).OnDelete(DeleteBehavior.Cascade);

        // Only CarTypeId is indexed. Code has no unique index, so two actions can share a code,
        // even within one type.
        builder.HasIndex(x => x.CarTypeId);
    }
}
