/*
 * Soft-delete contract; SoftDeleteInterceptor sets IsDelete on these instead of deleting rows.
 */
namespace Common.Service.Models.SoftDelete;

public interface ISoftDelete
{
    #region Prop

    public bool IsDelete { get; set; }

    #endregion
}
