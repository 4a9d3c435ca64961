/*
 * Registers AutoMapper maps for connection data: entity and DTO convert both ways, while entity
 * and model use a separate map for each direction.
 */
using AutoMapper;
using WELBEZO.Data.Dtos.Connection;
using WELBEZO.Data.Entities.Connection;
using ConnectionModel = WELBEZO.Data.Models.Connection.Connection;

namespace WELBEZO.Data.Mappers
{
    /// <summary>
    /// 连接模块 AutoMapper 配置文件
    /// </summary>
    public class ConnectionMapperProfile : Profile
    {
        /// <summary>
        /// 构造函数：配置所有 AutoMapper 映射规则
        /// </summary>
        public ConnectionMapperProfile()
        {
            #region ---------------Entity转换---------------
            // 允许集合映射 null 值
            AllowNullCollections = true;

            // ReverseMap also adds the DTO-to-entity map.
            CreateMap<ConnectionEntity, ConnectionDto>()
                .ReverseMap();
            #endregion

            #region ---------------Controller解绑---------------
            // No members are ignored in this direction.
            CreateMap<ConnectionEntity, ConnectionModel>();

            // Car is ignored, so mapping a model onto an existing entity leaves that entity's Car
            // untouched.
            CreateMap<ConnectionModel, ConnectionEntity>()
                .ForMember(d => d.Car, o => o.Ignore());
            #endregion
        }
    }
}
