/*
 * Builds the key filter for an audit query: an expression that matches entities whose Id appears
 * in the given key list.
 */
using System.Linq.Expressions;

namespace Common.Service.Service;

public partial class AuditService<Context, Entity, Dto>
{
    /// <summary>
    /// 主键条件
    /// </summary>
    /// <param name="keyValues"></param>
    /// <returns></returns>
    private static Expression<Func<Entity, bool>> BuildKeyPredicate(List<string> keyValues)
    {
        return entity => keyValues.Contains(entity.Id);
    }
}
