using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// Load set data transfer object. LoadSpecificationId, SetName and LoadType are required
    /// members, so an object initializer that leaves any of them out does not compile.
    /// LoadPositions has no initializer and stays null unless set.
    /// </summary>
    public class LoadSetDto : AuditDto
    {
        /// <summary>
        /// 负载详细说明
        /// </summary>
        public required string LoadSpecificationId { get; set; }

        /// <summary>
        /// 负载集名称唯一
        /// </summary>
        public required string SetName { get; set; }

        /// <summary>
        /// 负载集的负载类型
        /// </summary>
        public required string LoadType { get; set; }

        /// <summary>
        /// 负载位置列表（兼容多种类型）
        /// 2 位字符串 空[]
        /// </summary>
        public string[] LoadPositions { get; set; }

        /// <summary>
        /// 负载重量
        /// </summary>
        public double MaxWeigth { get; set; }

        /// <summary>
        /// 负载处理位置的最小高度
        /// </summary>
        public double MinLoadhandlingHeight { get; set; }

        /// <summary>
        /// 负载处理位置的最大高度
        /// </summary>
        public double MaxLoadhandlingHeight { get; set; }

        /// <summary>
        /// 负载处理位置的最小深度
        /// </summary>
        public double MinLoadhandlingDepth { get; set; }

        /// <summary>
        /// 负载处理位置的最大深度
        /// </summary>
        public double MaxLoadhandlingDepth { get; set; }

        /// <summary>
        /// 负载处理位置的最小倾斜度
        /// </summary>
        public double MinLoadhandlingTilt { get; set; }

        /// <summary>
        /// 负载处理位置的最大倾斜度
        /// </summary>
        public double MaxLoadhandlingTilt { get; set; }

        /// <summary>
        /// 载物小车速度
        /// </summary>
        public double AgvSpeedLimit { get; set; }

        /// <summary>
        /// 载物小车加速度
        /// </summary>
        public double AgvAccelerationLimit { get; set; }

        /// <summary>
        /// 载物小车减速度
        /// </summary>
        public double AgvDecelerationLimit { get; set; }

        /// <summary>
        /// 小车取货时间（秒）
        /// </summary>
        public double PickTime { get; set; }

        /// <summary>
        /// 小车放货时间（秒）
        /// </summary>
        public double DropTime { get; set; }

        /// <summary>
        /// 描述只能包含下划线、数字、字母或空格！
        /// </summary>
        public string? Description { get; set; }

        #region 导航属性

        /// <summary>
        /// These navigation properties are nullable, so code reading them must handle null.
        /// </summary>
        public virtual LoadSpecificationDto? LoadSpecification { get; set; }

        public virtual BoundingBoxReferenceDto? BoundingBoxReference { get; set; }

        public virtual LoadDimensionsDto? LoadDimensions { get; set; }

        #endregion
    }
}
