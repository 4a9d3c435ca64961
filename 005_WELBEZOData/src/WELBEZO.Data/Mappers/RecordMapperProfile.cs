/*
 * Configures two-way AutoMapper conversions for alarms, diary entries and messages, each between
 * its entity and DTO and between its entity and model. Members are matched by name only, with no
 * custom rules.
 */
using AutoMapper;
using WELBEZO.Data.Dtos.Record;
using WELBEZO.Data.Entities.Record;
using WELBEZO.Data.Models.Record;

namespace WELBEZO.Data.Mappers
{
	/// <summary>
	/// 记录映射器模型文件。
	/// </summary>
	public class RecordMapperProfile : Profile
	{
		/// <summary>
		/// 初始化<see cref="RecordMapperProfile"/>类的新实例。
		/// </summary>
		public RecordMapperProfile()
		{
			AllowNullCollections = true;
			CreateMap<AlarmEntity, AlarmDto>()
				.ReverseMap();

			CreateMap<DiaryEntity, DiaryDto>()
				.ReverseMap();

			CreateMap<MessageEntity, MessageDto>()
				.ReverseMap();
			CreateMap<AlarmEntity, Alarm>()
				.ReverseMap();

			CreateMap<DiaryEntity, Diary>()
				.ReverseMap();

			CreateMap<MessageEntity, Message>()
				.ReverseMap();
		}
	}
}
