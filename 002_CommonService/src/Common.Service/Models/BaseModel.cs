/*
 * Base model identified by a string Id, which the constructor sets to a version 7 GUID string.
 * Equals, GetHashCode, == and != all compare that Id ordinally, so a SyncModel and an AuditModel
 * with the same Id are equal, and a null Id hashes as an empty string.
 */
namespace Common.Service.Models;

public class BaseModel : IEquatable<BaseModel>
{
    #region Constructor

    public BaseModel()
    {
        // Object initializers run after the constructor, so a caller's Id overrides this one.
        Id ??= Guid.CreateVersion7().ToString();
    }

    #endregion

    #region Prop

    public virtual string? Id { get; set; }

    #endregion

    #region Implement

    public bool Equals(BaseModel? other)
    {
        if (other == null)
            return false;

        return StringComparer.Ordinal.Equals(Id, other.Id);
    }

    #endregion

    #region Override

    public override bool Equals(object? obj)
    {
        return Equals(obj as BaseModel);
    }

    public override int GetHashCode()
    {
        return StringComparer.Ordinal.GetHashCode(Id ?? string.Empty);
    }

    #endregion

    #region Operator

    public static bool operator ==(BaseModel? left, BaseModel? right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(BaseModel? left, BaseModel? right)
    {
        return !Equals(left, right);
    }

    #endregion
}
