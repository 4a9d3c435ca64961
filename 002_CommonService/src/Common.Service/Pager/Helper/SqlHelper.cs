using System.Text;
using Common.NETCore;
using Common.Service.Pager.Models;

namespace Common.Service.Pager.Helper;

public static class SqlHelper
{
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

    public static string ParseWhereOperator(Where where)
    {
        Guard.NotNull(where.Field, "where.Field");
        Guard.NotNull(where.Value, "where.Value");

        switch (where.Operator)
        {
            case WhereOperator.Equal:
                return $"{where.Field} = {where.Value}";
            case WhereOperator.NotEqual:
                return $"{where.Field} != {where.Value}";
            case WhereOperator.Greater:
                return $"{where.Field} > {where.Value}";
            case WhereOperator.GreaterEqual:
                return $"{where.Field} >= {where.Value}";
            case WhereOperator.Less:
                return $"{where.Field} < {where.Value}";
            case WhereOperator.LessEqual:
                return $"{where.Field} <= {where.Value}";
            case WhereOperator.Contains:
                return $"{where.Field} LIKE '%{EscapeLikeValue(where.Value)}%'";
            case WhereOperator.StartsWith:
                return $"{where.Field} LIKE '{EscapeLikeValue(where.Value)}%'";
            case WhereOperator.EndsWith:
                return $"{where.Field} LIKE '%{EscapeLikeValue(where.Value)}'";
            case WhereOperator.In:
            {
                var tokens = SplitValues(where.Value);
                if (tokens.Length == 0)
                {
                    return "1=0";
                }

                return $"{where.Field} IN ({string.Join(", ", tokens)})";
            }
            case WhereOperator.NotIn:
            {
                var tokens = SplitValues(where.Value);
                if (tokens.Length == 0)
                {
                    return "1=1";
                }

                return $"{where.Field} NOT IN ({string.Join(", ", tokens)})";
            }
            case WhereOperator.Between:
            {
                var tokens = SplitValues(where.Value);
                if (tokens.Length != 2)
                {
                    throw new NotImplementedException("Between 参数错误");
                }

                return $"{where.Field} BETWEEN {tokens[0]} AND {tokens[1]}";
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
                return $"{order.Field} ASC";
            case OrderSequence.DESC:
                return $"{order.Field} DESC";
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
}
