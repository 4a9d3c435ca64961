// 全局引用 / project-wide usings: the entity and EntityType files under Entities.Order and Entities.State
// (Entities/Order/… and Entities/State/…) name AuditEntity, AuditEntityType<>, EntityTypeBuilder<> and DeleteBehavior without usings.
global using Common.Service.Entities;
global using Common.Service.Entities.Types;
global using Microsoft.EntityFrameworkCore;
global using Microsoft.EntityFrameworkCore.Metadata.Builders;
