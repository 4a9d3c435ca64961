/*
 * Persisted audit base entity with enable, sort, remark and extension fields and creation/update
 * stamps. Through IsDelete it is an ISoftDelete, so SoftDeleteInterceptor turns its deletes into
 * updates. AuditInterceptor replaces the stamp defaults when the entity is added or modified.
 */
using Common.Service.Models.SoftDelete;
using Common.Service.Utility;

namespace Common.Service.Entities;

public class AuditEntity : BaseEntity, ISoftDelete
{
    #region Prop

    public bool IsEnable { get; set; } = true;
    public double SortNumber { get; set; }
    public bool IsDelete { get; set; }

    public string? Remark { get; set; }
    public string? Extend { get; set; }

    #endregion

    #region Audit

    public DateTime CreateAt { get; set; } = Audit.Now;
    public string? CreateBy { get; set; } = Audit.UserId;

    public DateTime UpdateAt { get; set; } = Audit.Now;
    public string? UpdateBy { get; set; } = Audit.UserId;

    #endregion
}
