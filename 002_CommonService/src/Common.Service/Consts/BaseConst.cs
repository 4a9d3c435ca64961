/*
 * String constants naming the validation kinds Add, Update and Delete, nested as
 * BaseConst.ValidateType.
 */
namespace Common.Service.Consts;

public struct BaseConst
{
    #region Strcut

    public struct ValidateType
    {
        public const string Add = "Add";
        public const string Update = "Update";
        public const string Delete = "Delete";
    }

    #endregion
}
