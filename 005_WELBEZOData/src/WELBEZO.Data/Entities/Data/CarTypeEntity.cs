/*
 * Car type that groups cars, the actions defined for them, and task templates and instances.
 * CarActionEntityType cascades the deletion of a type to its actions.
 */
using System.Collections.Generic;
using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Flow;

namespace WELBEZO.Data.Entities.Data;

public class CarTypeEntity : AuditEntity
{
    public required string Code { get; set; }
    public string Name { get; set; }

    public virtual ICollection<CarEntity> Cars { get; set; } = [];
    public virtual ICollection<CarActionEntity> CarActions { get; set; } = [];
    public virtual ICollection<TaskInstanceEntity> TaskInstances { get; set; } = [];
    public virtual ICollection<TaskTemplateEntity> TaskTemplates { get; set; } = [];
}
