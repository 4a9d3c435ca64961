using Common.Service.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// Info 业务模型
    /// </summary>
    public class Info : SyncModel
    {
        /// <summary>
        /// 状态Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string StateId { get; set; }

        /// <summary>
        /// 信息类型
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string InfoType { get; set; }

        /// <summary>
        /// 详细描述
        /// </summary>
        [Column(TypeName = "varchar(250)")]
        public string? InfoDescription { get; set; }

        /// <summary>
        /// 信息级别
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string InfoLevel { get; set; }

        /// <summary>
        /// Info 参考对象列表
        /// </summary>
        public virtual ICollection<InfoReference> InfoReferences { get; set; } = [];

        /// <summary>
        /// 状态
        /// </summary>
        public virtual State? State { get; set; }

    }
}
