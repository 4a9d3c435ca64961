// 替身: 代替制造商的 Common.NETCore 库中的表达式映射 / stand-in for the maker's Common.NETCore library: lambda expression mapping
using System.Linq.Expressions;
using System.Reflection;

namespace Common.NETCore.Helpers;

/// <summary>
/// 把一个类型上的 Lambda 改写到另一个类型上 / rewrites a lambda over one type into the same lambda over another type:
/// 参数换成目标类型, 成员按名称重新绑定 (可嵌套导航和集合) / parameters change type and members are bound again by name,
/// through navigations and collections (e.g. <c>d =&gt; d.Items.Any(i =&gt; i.Code == c)</c>).
/// </summary>
internal sealed class ExpressionMapper : ExpressionVisitor
{
    #region Field

    private readonly Dictionary<Type, Type> _types = [];
    private readonly Dictionary<ParameterExpression, ParameterExpression> _parameters = [];

    #endregion

    #region Method

    /// <summary>映射 Lambda 到目标表达式类型 / maps the lambda to the destination expression type (Expression&lt;TDelegate&gt;)</summary>
    public static LambdaExpression Map(LambdaExpression source, Type destinationType)
    {
        var delegateType = destinationType.IsGenericType && destinationType.GetGenericTypeDefinition() == typeof(Expression<>)
            ? destinationType.GetGenericArguments()[0]
            : throw new NotSupportedException($"Cannot map a lambda to '{destinationType.FullName}'.");
        var invoke = delegateType.GetMethod("Invoke")!;
        var targetParameters = invoke.GetParameters();
        if (targetParameters.Length != source.Parameters.Count)
        {
            throw new ArgumentException($"Lambda has {source.Parameters.Count} parameters, '{delegateType.Name}' has {targetParameters.Length}.", nameof(source));
        }

        var mapper = new ExpressionMapper();
        for (var index = 0; index < targetParameters.Length; index++)
        {
            mapper.AddType(source.Parameters[index].Type, targetParameters[index].ParameterType);
        }

        var parameters = source.Parameters.Select(p => (ParameterExpression)mapper.Visit(p)).ToList();
        var body = mapper.Visit(source.Body);
        if (body.Type != invoke.ReturnType)
        {
            body = Expression.Convert(body, invoke.ReturnType);
        }

        return Expression.Lambda(delegateType, body, parameters);
    }

    private void AddType(Type source, Type target)
    {
        if (source == target || IsSimple(source)) return;

        _types.TryAdd(source, target);
        var sourceItem = GetItemType(source);
        var targetItem = GetItemType(target);
        if (sourceItem != null && targetItem != null) AddType(sourceItem, targetItem);
    }

    private Type MapType(Type type)
    {
        if (_types.TryGetValue(type, out var mapped)) return mapped;
        if (type.IsArray) return MapType(type.GetElementType()!).MakeArrayType();
        if (!type.IsGenericType) return type;

        var arguments = type.GetGenericArguments();
        var mappedArguments = arguments.Select(MapType).ToArray();
        return arguments.SequenceEqual(mappedArguments) ? type : type.GetGenericTypeDefinition().MakeGenericType(mappedArguments);
    }

    private static bool IsSimple(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) ||
               type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(object);
    }

    private static bool IsNull(Expression expression)
    {
        while (expression is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.TypeAs } unary) expression = unary.Operand;
        return expression is ConstantExpression { Value: null };
    }

    private static Type? GetItemType(Type type)
    {
        if (type == typeof(string)) return null;
        if (type.IsArray) return type.GetElementType();
        var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
            ? type
            : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        return enumerable?.GetGenericArguments()[0];
    }

    #endregion

    #region Override

    protected override Expression VisitParameter(ParameterExpression node)
    {
        if (_parameters.TryGetValue(node, out var mapped)) return mapped;

        var type = MapType(node.Type);
        if (type == node.Type) return node;

        mapped = Expression.Parameter(type, node.Name);
        _parameters[node] = mapped;
        return mapped;
    }

    protected override Expression VisitLambda<T>(Expression<T> node)
    {
        var parameters = node.Parameters.Select(p => (ParameterExpression)Visit(p)).ToList();
        var body = Visit(node.Body);
        var delegateType = MapType(typeof(T));
        var returnType = delegateType.GetMethod("Invoke")!.ReturnType;
        if (body.Type != returnType && returnType != typeof(void))
        {
            body = Expression.Convert(body, returnType);
        }

        return Expression.Lambda(delegateType, body, parameters);
    }

    protected override Expression VisitMember(MemberExpression node)
    {
        if (node.Expression is null) return node;

        var inner = Visit(node.Expression);
        if (inner.Type == node.Expression.Type) return node.Update(inner);

        var member = (MemberInfo?)inner.Type.GetProperty(node.Member.Name, BindingFlags.Public | BindingFlags.Instance)
                     ?? inner.Type.GetField(node.Member.Name, BindingFlags.Public | BindingFlags.Instance)
                     ?? throw new InvalidOperationException($"'{inner.Type.FullName}' has no member '{node.Member.Name}' to map '{node.Member.DeclaringType?.Name}.{node.Member.Name}' to.");
        var access = Expression.MakeMemberAccess(inner, member);
        if (access.Type == node.Type) return access;

        // 简单类型保持原类型 / simple values keep the original type so that the rest of the tree is unchanged
        if (IsSimple(node.Type)) return Expression.Convert(access, node.Type);

        AddType(node.Type, access.Type);
        return access;
    }

    protected override Expression VisitConstant(ConstantExpression node)
    {
        var type = MapType(node.Type);
        return node.Value is null && type != node.Type ? Expression.Constant(null, type) : node;
    }

    protected override Expression VisitUnary(UnaryExpression node)
    {
        var operand = Visit(node.Operand);
        if (operand == node.Operand) return node;

        var type = MapType(node.Type);

        // 装箱时去掉成员类型的中间转换 / boxing drops the member-type conversion, so property selectors stay member accesses
        if (node.NodeType == ExpressionType.Convert && type == typeof(object) &&
            operand is UnaryExpression { NodeType: ExpressionType.Convert, Operand: MemberExpression member })
        {
            return Expression.Convert(member, typeof(object));
        }

        if (node.NodeType is ExpressionType.Convert or ExpressionType.ConvertChecked or ExpressionType.TypeAs && type == operand.Type)
        {
            return operand;
        }

        return node.NodeType switch
        {
            ExpressionType.Quote => Expression.Quote(operand),
            _ => Expression.MakeUnary(node.NodeType, operand, type, node.Method != null && node.Method.GetParameters()[0].ParameterType.IsAssignableFrom(operand.Type) ? node.Method : null)
        };
    }

    protected override Expression VisitBinary(BinaryExpression node)
    {
        var left = Visit(node.Left);
        var right = Visit(node.Right);
        var conversion = (LambdaExpression?)Visit(node.Conversion);
        if (left == node.Left && right == node.Right && conversion == node.Conversion) return node;

        // 与 null 比较时 null 取另一侧的类型 / a null compared with a mapped member takes the member's type
        if (left.Type != right.Type && IsNull(right) && !left.Type.IsValueType) right = Expression.Constant(null, left.Type);
        if (left.Type != right.Type && IsNull(left) && !right.Type.IsValueType) left = Expression.Constant(null, right.Type);

        // 操作数类型改变时让表达式重新查找运算符 / when the operand types changed, let the operator be found again
        var method = node.Method != null && left.Type == node.Left.Type && right.Type == node.Right.Type ? node.Method : null;
        return Expression.MakeBinary(node.NodeType, left, right, node.IsLiftedToNull, method, conversion);
    }

    protected override Expression VisitTypeBinary(TypeBinaryExpression node)
    {
        var expression = Visit(node.Expression);
        return node.NodeType == ExpressionType.TypeIs
            ? Expression.TypeIs(expression, MapType(node.TypeOperand))
            : Expression.TypeEqual(expression, MapType(node.TypeOperand));
    }

    protected override Expression VisitConditional(ConditionalExpression node)
    {
        var test = Visit(node.Test);
        var ifTrue = Visit(node.IfTrue);
        var ifFalse = Visit(node.IfFalse);
        return Expression.Condition(test, ifTrue, ifFalse, ifTrue.Type == ifFalse.Type ? ifTrue.Type : MapType(node.Type));
    }

    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        var instance = Visit(node.Object);
        var arguments = new List<Expression>(node.Arguments.Count);
        foreach (var argument in node.Arguments)
        {
            arguments.Add(Visit(argument));
        }

        if (instance == node.Object && arguments.SequenceEqual(node.Arguments)) return node;

        var method = node.Method;
        if (method.IsGenericMethod)
        {
            var typeArguments = method.GetGenericArguments().Select(MapType).ToArray();
            method = method.GetGenericMethodDefinition().MakeGenericMethod(typeArguments);
        }

        if (instance != null && instance.Type != node.Object!.Type)
        {
            var parameterTypes = method.GetParameters().Select(p => MapType(p.ParameterType)).ToArray();
            method = instance.Type.GetMethod(method.Name, parameterTypes)
                     ?? throw new InvalidOperationException($"'{instance.Type.FullName}' has no method '{method.Name}' to map to.");
        }

        var parameters = method.GetParameters();
        for (var index = 0; index < arguments.Count; index++)
        {
            if (!parameters[index].ParameterType.IsAssignableFrom(arguments[index].Type) && arguments[index] is not UnaryExpression { NodeType: ExpressionType.Quote })
            {
                arguments[index] = Expression.Convert(arguments[index], parameters[index].ParameterType);
            }
        }

        return Expression.Call(instance, method, arguments);
    }

    #endregion
}
