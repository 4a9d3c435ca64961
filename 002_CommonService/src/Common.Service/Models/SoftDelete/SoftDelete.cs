/*
 * Minimal ISoftDelete implementation that carries only the IsDelete flag, false by default.
 */
namespace Common.Service.Models.SoftDelete;

public class SoftDelete : ISoftDelete
{
    #region Prop

    public bool IsDelete { get; set; }

    #endregion
}
