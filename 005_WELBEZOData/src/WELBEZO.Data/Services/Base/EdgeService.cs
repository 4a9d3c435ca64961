/*
 * Reads and updates edges through one repository, either as entities with their related data
 * loaded or as mapped Edge models and DTOs. Both entity reads share one query builder that applies
 * the caller's filter and eager-loads trajectory, actions, extends, nodes, the occupying car, and
 * car and task links, all without change tracking. Model reads first translate an Edge filter into
 * an EdgeEntity filter, run the entity read, then map the result back. Updates map models to
 * entities and pass them to the repository, while the remaining lookups project one edge's related
 * rows straight into DTOs.
 */
using System.Linq.Expressions;

using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Mapping;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Service;

using WELBEZO.Data.Dtos.Base;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Services.Base.Interfaces;

using FluentValidation;

using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Services.Base
{
    public class EdgeService(IRepository<FrameContext, EdgeEntity> repository, IValidator<EdgeDto> validator) : AuditService<FrameContext, EdgeEntity, EdgeDto>(repository, validator), IEdgeService
    {
        public List<EdgeEntity> GetEntities(Expression<Func<EdgeEntity, bool>> whereExpression)
        {
            // Ordering by CreateAt and then Id keeps the list order stable even when several edges
            // share a creation time.
            return [.. CreateEdgeQuery(whereExpression).OrderBy(e => e.CreateAt).ThenBy(e => e.Id)];
        }

        public EdgeEntity? GetEntity(Expression<Func<EdgeEntity, bool>> whereExpression)
        {
            // No ordering is applied, so when the filter matches several edges the database
            // decides which one comes back.
            return CreateEdgeQuery(whereExpression).FirstOrDefault();
        }

        private IQueryable<EdgeEntity> CreateEdgeQuery(Expression<Func<EdgeEntity, bool>> whereExpression)
        {
            // Results are detached because tracking is off, so edits to them are saved only by
            // passing them to UpdateEntity or UpdateEntities; start and end nodes also bring their
            // own occupying car.
            return Repository.Set().AsNoTracking()
                .Where(whereExpression)
                .Include(e => e.OccupyCar)
                .Include(e => e.Trajectory).ThenInclude(e => e.ControlPoints)
                .Include(e => e.EdgeActions).ThenInclude(e => e.EdgeActionParameters)
                .Include(e => e.EdgeExtends)
                .Include(e => e.StartNode).ThenInclude(e => e.OccupyCar)
                .Include(e => e.EndNode).ThenInclude(e => e.OccupyCar)
                .Include(e => e.CarPrevEdges)
                .Include(e => e.CarCurrEdges)
                .Include(e => e.CarNextEdges)
                .Include(e => e.CarStartEdges)
                .Include(e => e.CarEndEdges)
                .Include(e => e.CarEdges)
                .Include(e => e.TaskTemplateProcesses)
                .Include(e => e.TaskInstanceProcesses);
        }

        public List<Edge> GetModels(Expression<Func<Edge, bool>> whereExpression)
        {
            // The filter is translated through the mapper, so it may only use Edge members that
            // the mapping can turn into EdgeEntity members.
            return GetEntities(Mapper.Map<Expression<Func<EdgeEntity, bool>>>(whereExpression)).Map<List<Edge>>(options =>
            {
                options.OverwriteNulls();
            });
        }

        public Edge? GetModel(Expression<Func<Edge, bool>> whereExpression)
        {
            return GetEntity(Mapper.Map<Expression<Func<EdgeEntity, bool>>>(whereExpression)).Map<Edge>(options =>
            {
                options.OverwriteNulls();
            });
        }

        public int UpdateEntities(List<EdgeEntity> entities)
        {
            // Returns whatever count the repository's Update reports for the batch.
            return Repository.Update(entities);
        }

        public int UpdateEntity(EdgeEntity entity)
        {
            return Repository.Update(entity);
        }

        public int UpdateModels(List<Edge> models)
        {
            // Models are converted with the same mapping used for reads, then saved through the
            // entity path.
            return UpdateEntities(models.Map<List<EdgeEntity>>());
        }

        public int UpdateModel(Edge model)
        {
            return UpdateEntity(model.Map<EdgeEntity>());
        }

        public async Task<IPage<EdgeDto>> SelectGetPageAsync(Page page)
        {
            // Disabled edges are left out before paging, so page counts cover enabled edges only.
            return await Set().Where(e => e.IsEnable).ToPageAsync(page);
        }

        public TrajectoryDto? GetTrajectory(EdgeDto edgeDto)
        {
            // Yields null when no edge has the given id, as well as when that edge has no
            // trajectory.
            return Repository.Set()
                .AsNoTracking()
                .Where(e => e.Id == edgeDto.Id)
                .Select(e => e.Trajectory)
                .ProjectTo<TrajectoryDto>()
                .FirstOrDefault();
        }

        public List<ControlPointDto> GetControlPoints(EdgeDto edgeDto)
        {
            // Gives an empty list when the edge is missing, has no trajectory, or the trajectory
            // has no control points.
            return [.. Repository.Set()
                .AsNoTracking()
                .Where(e => e.Id == edgeDto.Id)
                .Select(e => e.Trajectory)
                .SelectMany(e => e.ControlPoints)
                .ProjectTo<ControlPointDto>()];
        }

        public List<ControlPointDto> GetControlPoints(TrajectoryDto trajectoryDto)
        {
            // Starts from the trajectory set directly, so only the trajectory id is needed and no
            // edge has to exist.
            return [.. Repository.DbContext.Set<TrajectoryEntity>()
                .AsNoTracking()
                .Where(e => e.Id == trajectoryDto.Id)
                .SelectMany(e => e.ControlPoints)
                .ProjectTo<ControlPointDto>()];
        }

        public List<EdgeActionDto> GetActions(EdgeDto edgeDto)
        {
            return [.. Repository.Set()
                .AsNoTracking()
                .Where(e => e.Id == edgeDto.Id)
                .SelectMany(e => e.EdgeActions)
                .ProjectTo<EdgeActionDto>()];
        }

        public List<EdgeActionParameterDto> GetActionParameters(EdgeDto edgeDto)
        {
            // Flattens the parameters of every action on the edge into one list, so it carries no
            // grouping by action.
            return [.. Repository.Set()
                .AsNoTracking()
                .Where(e => e.Id == edgeDto.Id)
                .SelectMany(e => e.EdgeActions)
                .SelectMany(e => e.EdgeActionParameters)
                .ProjectTo<EdgeActionParameterDto>()];
        }

        public List<EdgeActionParameterDto> GetActionParameters(EdgeActionDto actionDto)
        {
            // Starts from the action set, so only parameters of that single action are returned.
            return [.. Repository.DbContext.Set<EdgeActionEntity>()
                .AsNoTracking()
                .Where(e => e.Id == actionDto.Id)
                .SelectMany(e => e.EdgeActionParameters)
                .ProjectTo<EdgeActionParameterDto>()];
        }

        public List<EdgeExtendDto> GetExtends(EdgeDto edgeDto)
        {
            // Returns an empty list when the edge id matches nothing or the edge has no extends.
            return [.. Repository.Set()
                .AsNoTracking()
                .Where(e => e.Id == edgeDto.Id)
                .SelectMany(e => e.EdgeExtends)
                .ProjectTo<EdgeExtendDto>()];
        }
    }
}
