/*
 * Base entity whose string Id, which BaseEntityType maps as the key, is also its identity. The
 * constructor fills Id with a version 7 GUID string, and all equality members compare Id
 * ordinally. A null Id hashes like an empty one, and == on two null references is true.
 */
namespace Common.Service.Entities;

public class BaseEntity : IEquatable<BaseEntity>
{
    #region Constructor

    public BaseEntity()
    {
        // An Id set afterwards, for example by an object initializer, replaces this generated
        // value.
        Id ??= Guid.CreateVersion7().ToString();
    }

    #endregion

    #region Prop

    public virtual string? Id { get; set; }

    #endregion

    #region Implement

    public bool Equals(BaseEntity? other)
    {
        if (other == null)
            return false;

        return StringComparer.Ordinal.Equals(Id, other.Id);
    }

    #endregion

    #region Override

    public override bool Equals(object? obj)
    {
        return Equals(obj as BaseEntity);
    }

    public override int GetHashCode()
    {
        return StringComparer.Ordinal.GetHashCode(Id ?? string.Empty);
    }

    #endregion

    #region Operator

    public static bool operator ==(BaseEntity? left, BaseEntity? right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(BaseEntity? left, BaseEntity? right)
    {
        return !Equals(left, right);
    }

    #endregion
}
