/*
 * Gives connection records the data-access behaviour of AuditService for FrameContext,
 * ConnectionEntity and ConnectionDto, adding no members or state of its own.
 */
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Mapping;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Service;
using WELBEZO.Data.Dtos.Connection;
using WELBEZO.Data.Entities.Connection;
using WELBEZO.Data.Models.Connection;
using WELBEZO.Data.Services.Connection.Interfaces;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace WELBEZO.Data.Services.Connection
{
    public class ConnectionService : AuditService<FrameContext, ConnectionEntity, ConnectionDto>, IConnectionService
    {
        /// <summary>
        /// The repository and validator are passed unchanged to the base constructor, and nothing
        /// else is done here.
        /// </summary>
        public ConnectionService(IRepository<FrameContext, ConnectionEntity> repository, IValidator<ConnectionDto> validator) : base(repository, validator)
        {
        }
    }
}
