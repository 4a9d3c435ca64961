/*
 * Base DTO identified by a string Id. The constructor fills Id with a version 7 GUID string.
 * Equals, GetHashCode, == and != all compare Id ordinally, so two instances of different
 * subclasses with the same Id are equal, and == on two null references is true.
 */
namespace Common.Service.Dtos;

public class BaseDto : IEquatable<BaseDto>
{
    #region Constructor

    public BaseDto()
    {
        // Object initializers run after the constructor, so an Id the caller supplies replaces the
        // generated one.
        Id ??= Guid.CreateVersion7().ToString();
    }

    #endregion

    #region Prop

    public virtual string? Id { get; set; }

    #endregion

    #region Implement

    public bool Equals(BaseDto? other)
    {
        if (other == null)
            return false;

        return StringComparer.Ordinal.Equals(Id, other.Id);
    }

    #endregion

    #region Override

    public override bool Equals(object? obj)
    {
        return Equals(obj as BaseDto);
    }

    public override int GetHashCode()
    {
        return StringComparer.Ordinal.GetHashCode(Id ?? string.Empty);
    }

    #endregion

    #region Operator

    public static bool operator ==(BaseDto? left, BaseDto? right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(BaseDto? left, BaseDto? right)
    {
        return !Equals(left, right);
    }

    #endregion
}
