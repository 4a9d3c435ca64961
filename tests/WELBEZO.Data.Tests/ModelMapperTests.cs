/*
 * Checks the AutoMapper configuration taken from the shared "model" fixture. Each test builds a
 * small in-memory entity graph, maps it to DTOs and models, and maps it back again. Route supplies
 * the graph: two nodes joined by one edge, with a position, an action with one parameter, and a
 * trajectory. The assertions show three things: which related codes get flattened into DTO fields,
 * which navigations survive into models, and which are dropped when a model goes back to an
 * entity. The last test resolves validators from a fresh scope to show both a dedicated validator
 * and the FrameValidator fallback.
 */
using AutoMapper;
using Common.Frame.Validators;
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using WELBEZO.Data.Dtos.Base;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Dtos.Flow.Validators;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;

namespace WELBEZO.Data.Tests;

/// <summary>映射配置（实体 ⇄ DTO ⇄ 模型）与验证器注册 / the mapper profiles (entity ⇄ DTO ⇄ model) and the registered validators</summary>
[Collection("model")]
public class ModelMapperTests(ModelDatabase db)
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test takes the mapper from the same
    /// fixture provider.
    /// </summary>
    private readonly IMapper _mapper = db.Provider.GetRequiredService<IMapper>();

    /// <summary>
    /// The navigations are set on both ends: the position and edge point at their nodes, and the
    /// from node lists the edge in EdgeStartNodes. This lets the mapper walk node to edge to end
    /// node. Ids are read right after construction, so the graph relies on each entity already
    /// carrying one.
    /// </summary>
    private static (NodeEntity From, NodeEntity To, EdgeEntity Edge) Route()
    {
        var from = new NodeEntity { Kind = "Map", Type = "Normal", Code = "N1", NodeId = "N1" };
        var to = new NodeEntity { Kind = "Map", Type = "Normal", Code = "N2", NodeId = "N2" };
        from.NodePosition = new NodePositionEntity { NodeId = from.Id!, X = 1, MapId = "M", Node = from };
        from.NodeActions = [new NodeActionEntity { NodeId = from.Id, ActionType = "beep", BlockingType = "NONE", NodeActionParameters = [new NodeActionParameterEntity { ActionId = "a", Key = "k" }] }];
        var edge = new EdgeEntity { Kind = "Map", Type = "Line", Code = "E1", EdgeId = "E1", StartNodeId = from.Id!, EndNodeId = to.Id!, StartNode = from, EndNode = to };
        edge.Trajectory = new TrajectoryEntity { EdgeId = edge.Id!, KnotVector = [0, 1], Edge = edge, ControlPoints = [new ControlPointEntity { TrajectoryId = "t", X = 3 }] };
        from.EdgeStartNodes = [edge];
        return (from, to, edge);
    }

    [Fact]
    public void Map_aggregate_maps_to_dtos_and_models_and_back()
    {
        var (from, to, edge) = Route();
        var zone = new ZoneEntity { Kind = "Area", Type = "Lock", Code = "Z1" };
        zone.ZoneNodes = [new ZoneNodeEntity { ZoneId = zone.Id!, NodeId = from.Id!, Zone = zone, Node = from }];
        from.ZoneNodes = zone.ZoneNodes;

        var edgeDto = _mapper.Map<EdgeDto>(edge);
        // The edge DTO gets StartNodeCode and EndNodeCode from the codes of its node navigations.
        // Its Id survives the trip DTO → entity unchanged.
        Assert.Equal(("N1", "N2", edge.Id), (edgeDto.StartNodeCode, edgeDto.EndNodeCode, _mapper.Map<EdgeEntity>(edgeDto).Id));
        Assert.Equal("Z1", _mapper.Map<ZoneEntity>(_mapper.Map<ZoneDto>(zone)).Code);

        // The zone model exposes its nodes directly as Nodes, built from the ZoneNodes join rows;
        // here that is one node, N1.
        var zoneModel = _mapper.Map<Zone>(zone);
        var node = Assert.Single(zoneModel.Nodes);
        Assert.Equal(("N1", 1d, "k"), (node.Code, node.NodePosition.X, Assert.Single(Assert.Single(node.NodeActions).NodeActionParameters).Key));
        Assert.Equal(("Z1", "N2"), (Assert.Single(node.Zones).Code, Assert.Single(node.EdgeStartNodes).EndNode.Code));
        // The entity's KnotVector of 0 and 1 comes out as doubles in the model, hence the 0d
        // literal.
        Assert.Equal([0d, 1], Assert.Single(node.EdgeStartNodes).Trajectory.KnotVector);

        // Mapping the model back to an entity keeps Id and Code but leaves NodePosition null, so
        // this direction does not rebuild that navigation.
        var back = _mapper.Map<NodeEntity>(node);
        Assert.Equal((from.Id, "N1"), (back.Id, back.Code));
        Assert.Null(back.NodePosition);
    }

    [Fact]
    public void Car_maps_between_entity_dto_and_model()
    {
        var (from, _, _) = Route();
        var type = new CarTypeEntity { Code = "T1", Name = "Forklift" };
        var entity = new CarEntity { CarTypeId = type.Id!, CarType = type, Code = "C1", IpAddress = "127.0.0.1", CurrNodeId = from.Id, CurrNode = from };

        var dto = _mapper.Map<CarDto>(entity);
        Assert.Equal(("T1", "Forklift", "N1"), (dto.CarTypeCode, dto.CarTypeName, dto.CurrNodeCode));
        Assert.Equal((entity.Id, "C1"), (_mapper.Map<CarEntity>(dto).Id, _mapper.Map<CarEntity>(dto).Code));

        var model = _mapper.Map<Car>(entity);
        // The model reports RecoveryState "Runnable" even though the entity sets no such value.
        Assert.Equal(("T1", "N1", "Runnable"), (model.CarType.Code, model.CurrNode.Code, model.RecoveryState));

        // A model mapped to a DTO flattens CarType and CurrNode codes just as the entity does, and
        // it keeps CurrNodeId.
        var modelDto = _mapper.Map<CarDto>(model);
        Assert.Equal(("T1", "N1", from.Id), (modelDto.CarTypeCode, modelDto.CurrNodeCode, modelDto.CurrNodeId));
        // Going DTO → model → entity keeps Id, Code and IpAddress across both steps.
        var fromDto = _mapper.Map<Car>(modelDto);
        Assert.Equal((entity.Id, "C1", "127.0.0.1"), (fromDto.Id, fromDto.Code, _mapper.Map<CarEntity>(fromDto).IpAddress));
    }

    [Fact]
    public void Task_template_maps_between_entity_dto_and_model()
    {
        var (from, _, _) = Route();
        var template = new TaskTemplateEntity { Code = "T1", CarType = new CarTypeEntity { Code = "CT" } };
        var process = new TaskTemplateProcessEntity { TaskTemplateId = template.Id!, TaskTemplate = template, Code = "P1", NodeId = from.Id, Node = from };
        var action = new TaskTemplateActionEntity { TaskTemplateProcessId = process.Id!, TaskTemplateProcess = process, ActionType = "pick", BlockingType = "HARD" };
        action.TaskTemplateParameters = [new TaskTemplateParameterEntity { ActionId = action.Id!, Key = "h", Value = "1" }];
        process.TaskTemplateActions = [action];
        template.TaskTemplateProcesses = [process];

        Assert.Equal("CT", _mapper.Map<TaskTemplateDto>(template).CarTypeCode);
        var processDto = _mapper.Map<TaskTemplateProcessDto>(process);
        // The process DTO takes TaskTemplateCode from its parent template and NodeCode from its
        // node.
        Assert.Equal(("T1", "N1"), (processDto.TaskTemplateCode, processDto.NodeCode));
        Assert.Equal("P1", _mapper.Map<TaskTemplateProcessEntity>(processDto).Code);

        var model = _mapper.Map<TaskTemplate>(template);
        var modelAction = Assert.Single(Assert.Single(model.TaskTemplateProcesses).TaskTemplateActions);
        Assert.Equal(("pick", "1", "N1"), (modelAction.ActionType, Assert.Single(modelAction.TaskTemplateParameters).Value, model.TaskTemplateProcesses[0].Node.Code));

        // The entity mapped back from the model has an empty TaskTemplateProcesses list, not null,
        // so the child tree is not carried back.
        var back = _mapper.Map<TaskTemplateEntity>(model);
        Assert.Equal((template.Id, "T1"), (back.Id, back.Code));
        Assert.Empty(back.TaskTemplateProcesses);
    }

    [Fact]
    public void Task_instance_maps_between_entity_dto_and_model_with_its_route_links()
    {
        var (from, to, edge) = Route();
        var task = new TaskInstanceEntity { Code = "I1", State = "Running", IsLoop = null, Nodes = [from.Id!], Car = new CarEntity { CarTypeId = "t", Code = "C1", IpAddress = "127.0.0.1" } };
        task.TaskInstanceNodes = [new TaskInstanceNodeEntity { TaskInstanceId = task.Id!, NodeId = to.Id!, Node = to, TaskInstance = task }];
        task.TaskInstanceEdges = [new TaskInstanceEdgeEntity { TaskInstanceId = task.Id!, EdgeId = edge.Id!, Edge = edge, TaskInstance = task }];
        var process = new TaskInstanceProcessEntity { TaskInstanceId = task.Id!, TaskInstance = task, Code = "P1", State = "Running", NodeId = to.Id, Node = to };
        var action = new TaskInstanceActionEntity { TaskInstanceProcessId = process.Id!, TaskInstanceProcess = process, ActionType = "drop", BlockingType = "SOFT", State = "Running" };
        action.TaskInstanceParameters = [new TaskInstanceParameterEntity { ActionId = action.Id!, Key = "slot", Value = "3" }];
        process.TaskInstanceActions = [action];
        task.TaskInstanceProcesses = [process];

        var model = _mapper.Map<TaskInstance>(task);
        Assert.Equal((false, "N2", "E1"), (model.IsLoop, Assert.Single(model.TaskInstanceNodes).Node.Code, Assert.Single(model.TaskInstanceEdges).Edge.Code));

        var dto = _mapper.Map<TaskInstanceDto>(model);
        var processDto = Assert.Single(dto.TaskInstanceProcesses);
        var actionDto = Assert.Single(processDto.TaskInstanceActions);
        // Each level of the DTO tree carries its parent's code: CarCode from the car,
        // TaskInstanceCode from the task, TaskInstanceProcessCode from the process.
        Assert.Equal(("C1", "I1", "N2", "P1", "3"), (dto.CarCode, processDto.TaskInstanceCode, processDto.NodeCode, actionDto.TaskInstanceProcessCode, Assert.Single(actionDto.TaskInstanceParameters).Value));

        var fromDto = _mapper.Map<TaskInstance>(dto);
        Assert.Equal(("slot", "Running"), (Assert.Single(Assert.Single(fromDto.TaskInstanceProcesses[0].TaskInstanceActions).TaskInstanceParameters).Key, fromDto.State));

        // A link row taken through its DTO and back keeps both foreign keys.
        var link = _mapper.Map<TaskInstanceNodeEntity>(_mapper.Map<TaskInstanceNodeDto>(task.TaskInstanceNodes.Single()));
        Assert.Equal((task.Id, to.Id), (link.TaskInstanceId, link.NodeId));
        // The entity mapped from the model keeps the Nodes id list ([N1's id]) but has an empty
        // TaskInstanceNodes, so join rows are not rebuilt in this direction.
        var back = _mapper.Map<TaskInstanceEntity>(model);
        Assert.Equal([from.Id!], back.Nodes!);
        Assert.Empty(back.TaskInstanceNodes);
    }

    [Fact]
    public void Validators_refuse_an_empty_required_field_and_default_to_an_empty_one()
    {
        using var scope = db.Provider.CreateScope();
        // Only Code is invalid here, which is why exactly one error is expected and it names Code.
        var car = new CarDto { CarTypeId = "t", Code = "", IpAddress = "127.0.0.1" };

        var result = scope.ServiceProvider.GetRequiredService<IValidator<CarDto>>().Validate(car);

        Assert.Equal(nameof(CarDto.Code), Assert.Single(result.Errors).PropertyName);
        // TaskTemplateParameterDto resolves to its own validator. CarNodeDto has none, so it falls
        // back to FrameValidator, which accepts a DTO whose strings are all empty.
        Assert.IsType<TaskTemplateParameterDtoValidator>(scope.ServiceProvider.GetRequiredService<IValidator<TaskTemplateParameterDto>>());
        var fallback = scope.ServiceProvider.GetRequiredService<IValidator<CarNodeDto>>();
        Assert.IsType<FrameValidator<CarNodeDto>>(fallback);
        Assert.True(fallback.Validate(new CarNodeDto { CarId = "", NodeId = "", CarCode = "", NodeCode = "" }).IsValid);
    }
}
