/*
 * Renders the same Where and Order descriptors as SQL text rather than as expression trees. The
 * outer ParserWheres and ParserOrders wrap the caller's query as a derived table and append a
 * WHERE or ORDER BY clause built by the inner overloads. Every field name must match FieldPattern,
 * and every value is written as a single-quoted literal with embedded quotes doubled.
 */
using System.Text;
using System.Text.RegularExpressions;
using Common.NETCore;
using Common.Service.Pager.Models;

namespace Common.Service.Pager.Helper;

public static class SqlHelper
{
    /// <summary>
    /// An empty list returns the query unchanged; otherwise "SELECT * FROM t" with Age Equal "18"
    /// becomes "SELECT * FROM (SELECT * FROM t) WHERE Age = '18'".
    /// </summary>
    public static string ParserWheres(string query, IEnumerable<Where> wheres)
    {
        if (!wheres.Any())
        {
            return query;
        }

        var wheresString = ParserWheres(wheres);
        query = $"SELECT * FROM ({query}) {wheresString}";
        return query;
    }

    public static string ParserWheres(IEnumerable<Where> wheres)
    {
        var wheresSql = ParseWhereLogic(wheres);
        var whereSql = $"WHERE {wheresSql}";
        return whereSql;
    }

    /// <summary>
    /// Conditions are joined in list order without parentheses, so the database's AND-over-OR
    /// precedence decides the grouping. The first condition's Logic is unused, any Logic other than
    /// And becomes OR, and an empty list gives "1=1".
    /// </summary>
    public static string ParseWhereLogic(IEnumerable<Where> wheres)
    {
        var sqlBuilder = new StringBuilder();

        foreach (var where in wheres)
        {
            var currentSql = ParseWhereOperator(where);

            if (sqlBuilder.Length == 0)
            {
                sqlBuilder.Append(currentSql);
                continue;
            }

            sqlBuilder.Append(where.Logic == WhereLogic.And ? " AND " : " OR ");

            sqlBuilder.Append(currentSql);
        }

        return sqlBuilder.Length == 0 ? "1=1" : sqlBuilder.ToString();
    }

    /// <summary>
    /// Every value, numbers included, is emitted as a quoted string literal: Greater with "18" on
    /// Age gives Age &gt; '18'.
    /// </summary>
    public static string ParseWhereOperator(Where where)
    {
        Guard.NotNull(where.Field, "where.Field");
        Guard.NotNull(where.Value, "where.Value");

        switch (where.Operator)
        {
            case WhereOperator.Equal:
                return $"{SafeField(where.Field)} = {QuoteValue(where.Value)}";
            case WhereOperator.NotEqual:
                return $"{SafeField(where.Field)} != {QuoteValue(where.Value)}";
            case WhereOperator.Greater:
                return $"{SafeField(where.Field)} > {QuoteValue(where.Value)}";
            case WhereOperator.GreaterEqual:
                return $"{SafeField(where.Field)} >= {QuoteValue(where.Value)}";
            case WhereOperator.Less:
                return $"{SafeField(where.Field)} < {QuoteValue(where.Value)}";
            case WhereOperator.LessEqual:
                return $"{SafeField(where.Field)} <= {QuoteValue(where.Value)}";
            case WhereOperator.Contains:
                // The % wildcards go inside the quotes; EscapeLikeValue only doubles single
                // quotes.
                return $"{SafeField(where.Field)} LIKE '%{EscapeLikeValue(where.Value)}%'";
            case WhereOperator.StartsWith:
                return $"{SafeField(where.Field)} LIKE '{EscapeLikeValue(where.Value)}%'";
            case WhereOperator.EndsWith:
                return $"{SafeField(where.Field)} LIKE '%{EscapeLikeValue(where.Value)}'";
            case WhereOperator.In:
            {
                var tokens = SplitValues(where.Value);
                if (tokens.Length == 0)
                {
                    // Matches the expression builder: an empty In list matches nothing, and an
                    // empty NotIn list below matches everything.
                    return "1=0";
                }

                return $"{SafeField(where.Field)} IN ({string.Join(", ", tokens.Select(QuoteValue))})";
            }
            case WhereOperator.NotIn:
            {
                var tokens = SplitValues(where.Value);
                if (tokens.Length == 0)
                {
                    return "1=1";
                }

                return $"{SafeField(where.Field)} NOT IN ({string.Join(", ", tokens.Select(QuoteValue))})";
            }
            case WhereOperator.Between:
            {
                var tokens = SplitValues(where.Value);
                if (tokens.Length != 2)
                {
                    throw new NotImplementedException("Between 参数错误");
                }

                // SQL BETWEEN is inclusive at both ends, the same as the >= and <= pair in
                // ExpressionHelper.
                return $"{SafeField(where.Field)} BETWEEN {QuoteValue(tokens[0])} AND {QuoteValue(tokens[1])}";
            }
            default:
                throw new NotImplementedException("不支持此操作");
        }
    }

    public static string ParserOrders(string query, IEnumerable<Order> orders)
    {
        if (!orders.Any())
        {
            return query;
        }

        var ordersString = ParserOrders(orders);
        query = $"SELECT * FROM ({query}) {ordersString}";
        return query;
    }

    /// <summary>
    /// Terms are joined with a bare comma, for example "Name ASC,Age DESC".
    /// </summary>
    public static string ParserOrders(IEnumerable<Order> orders)
    {
        var ordersString = string.Join(',', orders.Select(ParserOrder));
        var orderSql = $"ORDER BY {ordersString}";
        return orderSql;
    }

    public static string ParserOrder(Order order)
    {
        switch (order.Sequence)
        {
            case OrderSequence.ASC:
                return $"{SafeField(order.Field)} ASC";
            case OrderSequence.DESC:
                return $"{SafeField(order.Field)} DESC";
            default:
                throw new NotImplementedException("不支持此操作");
        }
    }

    private static string[] SplitValues(string value)
    {
        return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string EscapeLikeValue(string value)
    {
        return value.Replace("'", "''");
    }

    /// <summary>
    /// Allows word characters, dots, $ and #; \z is used instead of $ so a name ending in a newline
    /// does not match.
    /// </summary>
    private static readonly Regex FieldPattern = new(@"^[\w.$#]+\z");

    private static string SafeField(string field)
    {
        if (field == null || !FieldPattern.IsMatch(field))
        {
            throw new ArgumentException("Invalid field name", nameof(field));
        }

        return field;
    }

    /// <summary>
    /// O'Brien becomes 'O''Brien'.
    /// </summary>
    private static string QuoteValue(string value)
    {
        return $"'{value.Replace("'", "''")}'";
    }
}
