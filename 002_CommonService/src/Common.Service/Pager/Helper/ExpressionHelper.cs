/*
 * Turns lists of Where and Order descriptors into LINQ expression trees over T and applies them to
 * an IQueryable. ParserWheres builds one boolean body from a filter list through ParseWhereLogic
 * and ParseWhereOperator, then wraps it in a lambda over the shared Parameter. ParserOrderField
 * builds one object-returning key selector per Order, and ParserOrders applies those selectors
 * with their matching sequences. Member paths are resolved against Parameter by
 * GetPropertyExpression, so every lambda built here for a given T refers to the same parameter.
 * Reflection lookups for string and Enumerable methods are done once and kept in static fields.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using Common.NETCore.Extensions;
using Common.Service.Pager.Models;

namespace Common.Service.Pager.Helper;

/// <summary>
/// Static state belongs to each closed generic type, so every T gets its own Parameter and its own
/// Contains cache.
/// </summary>
public static class ExpressionHelper<T>
{
    /// <summary>
    /// Closed Enumerable.Contains methods keyed by element type; the concurrent dictionary lets
    /// parallel callers share the cache without a lock.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, MethodInfo> EnumerableContainsMethodCache = new();

    /// <summary>
    /// Open generic Contains definition, resolved once when the type is initialised; if it cannot
    /// be found, the exception surfaces as a type initialisation error on first use of
    /// ExpressionHelper&lt;T&gt;.
    /// </summary>
    private static readonly MethodInfo EnumerableContainsMethod = ResolveEnumerableContainsMethod();

    /// <summary>
    /// The single-string-argument overloads are chosen because ParseWhereOperator passes exactly
    /// one converted constant as the argument.
    /// </summary>
    private static readonly MethodInfo StringContainsMethod =
        typeof(string).GetMethod(nameof(string.Contains), [typeof(string)]) ??
        throw new NullReferenceException(nameof(StringContainsMethod));

    private static readonly MethodInfo StringStartsWithMethod =
        typeof(string).GetMethod(nameof(string.StartsWith), [typeof(string)]) ??
        throw new NullReferenceException(nameof(StringStartsWithMethod));

    private static readonly MethodInfo StringEndsWithMethod =
        typeof(string).GetMethod(nameof(string.EndsWith), [typeof(string)]) ??
        throw new NullReferenceException(nameof(StringEndsWithMethod));

    public static Type Entity { get; } = typeof(T);

    /// <summary>
    /// Every property chain is rooted in this one instance, and Expression.Lambda needs that same
    /// instance as its parameter for the body to bind.
    /// </summary>
    public static ParameterExpression Parameter { get; } = Expression.Parameter(Entity);

    public static IQueryable<T> ParserWheres(IQueryable<T> query, Expression<Func<T, bool>> wheres)
    {
        return query.Where(wheres);
    }

    /// <summary>
    /// Builds the full filter lambda; an empty list gives x =&gt; true.
    /// </summary>
    public static Expression<Func<T, bool>> ParserWheres(IEnumerable<Where> wheres)
    {
        var expression = ParseWhereLogic(wheres);
        var lambda = Expression.Lambda<Func<T, bool>>(expression, Parameter);
        return lambda;
    }

    /// <summary>
    /// Folds left in list order: for a, b (And), c (Or) the result is (a AndAlso b) OrElse c. The
    /// first condition's Logic is never read.
    /// </summary>
    public static Expression ParseWhereLogic(IEnumerable<Where> wheres)
    {
        Expression? expression = null;

        foreach (var where in wheres)
        {
            var currentExpression = ParseWhereOperator(where);

            if (expression is null)
            {
                expression = currentExpression;
                continue;
            }

            // A Logic value that is neither And nor Or keeps the accumulated expression, so that
            // condition is left out of the result.
            expression = where.Logic switch
            {
                WhereLogic.And => Expression.AndAlso(expression, currentExpression),
                WhereLogic.Or => Expression.OrElse(expression, currentExpression),
                _ => expression
            };
        }

        // No conditions means no filtering, so a constant true is returned.
        return expression ?? Expression.Constant(true, typeof(bool));
    }

    public static Expression ParseWhereOperator(Where where)
    {
        Expression expression;

        if (where.Operator == WhereOperator.In)
        {
            expression = ParseWhereOperatorIn(where);
        }
        else if (where.Operator == WhereOperator.NotIn)
        {
            expression = ParseWhereOperatorNotIn(where);
        }
        else if (where.Operator == WhereOperator.Between)
        {
            expression = ParseWhereOperatorBetween(where);
        }
        else
        {
            // The text value is converted to the member's own type, and Expression.Convert then
            // gives the constant exactly that static type, so both operands match, for example for
            // an int? member.
            var key = GetPropertyExpression(where.Field);
            Expression val = Expression.Constant(where.Value.ConvertTo(key.Type));
            val = Expression.Convert(val, key.Type);

            switch (where.Operator)
            {
                case WhereOperator.Equal:
                    expression = Expression.Equal(key, val);
                    break;
                case WhereOperator.NotEqual:
                    expression = Expression.NotEqual(key, val);
                    break;
                case WhereOperator.Greater:
                    expression = Expression.GreaterThan(key, val);
                    break;
                case WhereOperator.GreaterEqual:
                    expression = Expression.GreaterThanOrEqual(key, val);
                    break;
                case WhereOperator.Less:
                    expression = Expression.LessThan(key, val);
                    break;
                case WhereOperator.LessEqual:
                    expression = Expression.LessThanOrEqual(key, val);
                    break;
                case WhereOperator.Contains:
                    // Checked after the value is converted, so a non-string member fails here with
                    // NotSupportedException rather than at Expression.Call.
                    EnsureStringMember(key, where.Operator);
                    expression = Expression.Call(key, StringContainsMethod, val);
                    break;
                case WhereOperator.StartsWith:
                    EnsureStringMember(key, where.Operator);
                    expression = Expression.Call(key, StringStartsWithMethod, val);
                    break;
                case WhereOperator.EndsWith:
                    EnsureStringMember(key, where.Operator);
                    expression = Expression.Call(key, StringEndsWithMethod, val);
                    break;
                default:
                    throw new NotImplementedException("不支持此操作");
            }
        }

        return expression;
    }

    /// <summary>
    /// For Value "1, 2,,3" on an int member this builds an int[3] {1,2,3} and emits
    /// Enumerable.Contains(array, x.Member).
    /// </summary>
    public static Expression ParseWhereOperatorIn(Where where)
    {
        var key = GetPropertyExpression(where.Field);
        var valueTokens = SplitValues(where.Value);
        // An empty list can match nothing, so a constant false is returned instead of a call on an
        // empty array.
        if (valueTokens.Length == 0)
        {
            return Expression.Constant(false, typeof(bool));
        }

        // The array is created with the member's element type, not object, so the closed
        // Contains<X> accepts the member expression as its second argument.
        var typedValues = Array.CreateInstance(key.Type, valueTokens.Length);
        for (var i = 0; i < valueTokens.Length; i++)
        {
            typedValues.SetValue(valueTokens[i].ConvertTo(key.Type), i);
        }

        var containsMethod = GetEnumerableContainsMethod(key.Type);
        return Expression.Call(containsMethod, Expression.Constant(typedValues), key);
    }

    /// <summary>
    /// Negates the In result, so an empty list becomes Not(false) and matches every row.
    /// </summary>
    public static Expression ParseWhereOperatorNotIn(Where where)
    {
        var expression = ParseWhereOperatorIn(where);
        return Expression.Not(expression);
    }

    /// <summary>
    /// Inclusive range: "10,20" becomes x.Member &gt;= 10 AndAlso x.Member &lt;= 20; any token
    /// count other than two throws.
    /// </summary>
    public static Expression ParseWhereOperatorBetween(Where where)
    {
        var key = GetPropertyExpression(where.Field);
        var valueTokens = SplitValues(where.Value);
        if (valueTokens.Length != 2)
        {
            throw new NotImplementedException("Between 参数错误");
        }

        Expression lower = Expression.Constant(valueTokens[0].ConvertTo(key.Type));
        lower = Expression.Convert(lower, key.Type);
        var lowerExpression = Expression.GreaterThanOrEqual(key, lower);

        Expression upper = Expression.Constant(valueTokens[1].ConvertTo(key.Type));
        upper = Expression.Convert(upper, key.Type);
        var upperExpression = Expression.LessThanOrEqual(key, upper);

        return Expression.AndAlso(lowerExpression, upperExpression);
    }

    /// <summary>
    /// Applies selectors and sequences pairwise by index, using OrderBy/OrderByDescending for the
    /// first key and ThenBy/ThenByDescending afterwards.
    /// </summary>
    public static IQueryable<T> ParserOrders(IQueryable<T> query, IEnumerable<Expression<Func<T, object>>> orderFields,
        IEnumerable<OrderSequence> orderSequences)
    {
        var fields = orderFields.ToList();
        if (fields.Count == 0)
        {
            return query;
        }

        var sequences = orderSequences.ToList();
        // Mismatched counts cannot be paired, so the query comes back with no ordering added.
        if (fields.Count != sequences.Count)
        {
            return query;
        }

        for (var index = 0; index < fields.Count; index++)
        {
            var field = fields[index];
            var sequence = sequences[index];

            if (sequence == OrderSequence.ASC)
            {
                // Checks the static type of the query's expression: after the first OrderBy it is
                // ordered, so later keys become ThenBy; a query that arrives already ordered also
                // continues with ThenBy.
                if (typeof(IOrderedQueryable<T>).IsAssignableFrom(query.Expression.Type))
                {
                    query = ((IOrderedQueryable<T>)query).ThenBy(field);
                }
                else
                {
                    query = query.OrderBy(field);
                }
            }
            else
            {
                if (typeof(IOrderedQueryable<T>).IsAssignableFrom(query.Expression.Type))
                {
                    query = ((IOrderedQueryable<T>)query).ThenByDescending(field);
                }
                else
                {
                    query = query.OrderByDescending(field);
                }
            }
        }

        return query;
    }

    /// <summary>
    /// The key is converted to object so one selector type fits every member; a value-type member
    /// such as int Age becomes (object)x.Age.
    /// </summary>
    public static Expression<Func<T, object>> ParserOrderField(Order order)
    {
        var key = GetPropertyExpression(order.Field);
        var value = Expression.Convert(key, typeof(object));

        var lambda = Expression.Lambda<Func<T, object>>(value, Parameter);
        return lambda;
    }

    /// <summary>
    /// "Customer.Name" becomes x.Customer.Name; empty segments are dropped, so "a..b" equals "a.b",
    /// and an unknown member name makes Expression.Property throw ArgumentException.
    /// </summary>
    private static Expression GetPropertyExpression(string field)
    {
        //拆分层级
        var tokens = field.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
        {
            throw new ArgumentException("Field 不能为空", nameof(field));
        }

        //获取属性
        Expression key = Expression.Property(Parameter, tokens[0]);
        for (var i = 1; i < tokens.Length; i++)
        {
            key = Expression.Property(key, tokens[i]);
        }

        return key;
    }

    /// <summary>
    /// Yields selectors in the same order as ParserOrderSequence yields sequences, which is what
    /// lets ParserOrders pair them by index.
    /// </summary>
    public static IEnumerable<Expression<Func<T, object>>> ParserOrderField(IEnumerable<Order> orders)
    {
        return orders.Select(ParserOrderField);
    }

    public static IEnumerable<OrderSequence> ParserOrderSequence(IEnumerable<Order> orders)
    {
        return orders.Select(e => e.Sequence);
    }

    /// <summary>
    /// Splits on commas, trims, and drops empty entries: "1, 2,,3" gives ["1","2","3"].
    /// </summary>
    private static string[] SplitValues(string value)
    {
        return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static void EnsureStringMember(Expression key, WhereOperator @operator)
    {
        if (key.Type != typeof(string))
        {
            throw new NotSupportedException($"操作 '{@operator}' 仅支持字符串参数");
        }
    }

    /// <summary>
    /// GetOrAdd closes the generic definition for the element type the first time it is requested
    /// and reuses the result after that.
    /// </summary>
    private static MethodInfo GetEnumerableContainsMethod(Type elementType)
    {
        return EnumerableContainsMethodCache.GetOrAdd(
            elementType,
            type => EnumerableContainsMethod.MakeGenericMethod(type));
    }

    /// <summary>
    /// Scans Enumerable's public static methods for the generic Contains that takes two parameters,
    /// which is the overload without a comparer.
    /// </summary>
    private static MethodInfo ResolveEnumerableContainsMethod()
    {
        var methods = typeof(Enumerable).GetMethods(BindingFlags.Public | BindingFlags.Static);
        foreach (var method in methods)
        {
            if (!method.IsGenericMethodDefinition || !string.Equals(method.Name, nameof(Enumerable.Contains),
                    StringComparison.Ordinal))
            {
                continue;
            }

            var parameters = method.GetParameters();
            if (parameters.Length == 2)
            {
                return method;
            }
        }

        throw new InvalidOperationException($"未找到 {nameof(Enumerable)}.{nameof(Enumerable.Contains)} 方法");
    }
}
