/*
 * Maps the Id of every BaseEntity subtype as the primary key, in a required varchar(50) column
 * named id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Common.Service.Entities.Types;

public class BaseEntityType<T> : IEntityTypeConfiguration<T>
    where T : BaseEntity
{
    #region Implement

    /// <summary>
    /// An override that skips base.Configure loses this key mapping.
    /// </summary>
    public virtual void Configure(EntityTypeBuilder<T> builder)
    {
        builder.HasKey(p => p.Id);

        builder.Property(p => p.Id).HasColumnName("id").HasColumnType("varchar(50)").IsRequired();
    }

    #endregion
}
