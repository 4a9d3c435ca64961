/*
 * Configuration for audited entities that inherits the Id key mapping unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Common.Service.Entities.Types;

public class AuditEntityType<T> : BaseEntityType<T>
    where T : AuditEntity;
