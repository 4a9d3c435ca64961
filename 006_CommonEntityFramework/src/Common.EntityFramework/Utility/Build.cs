/*
 * Static helpers for reading primary keys and setting property states and values through EF Core
 * metadata. GetPrimaryKey resolves the model key for an entity type. GetKeyValueGetters turns that
 * key into delegates, which GetEntityKeyValues and KeysMatch use to read and compare keys in
 * memory. The BuildKeyPredicate overloads turn one or many key value arrays into expression trees
 * for queries: a Contains over a typed array for single-column keys, and OR-ed AND groups for
 * composite keys. EnsureValueAssignable checks values against property CLR types before they go
 * into expressions or entries.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Common.EntityFramework.Services;
using Common.NETCore.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;

namespace Common.EntityFramework.Utility
{
    public static class Build
    {
        /// <summary>
        /// Generic EF.Property definition, closed per key type when a key property has no CLR
        /// property. It is resolved in the static initializer, so a failed lookup makes every use
        /// of this class fail.
        /// </summary>
        internal static MethodInfo EfPropertyMethod { get; } = ResolveEfPropertyMethod();
        /// <summary>
        /// Generic Enumerable.Contains definition, closed per key type to build IN-style predicates
        /// for single-column keys.
        /// </summary>
        internal static MethodInfo EnumerableContainsMethod { get; } = ResolveEnumerableContainsMethod();

        public static IKey GetPrimaryKey<TEntity>(DbContext dbContext)
        {
            var entityType = dbContext.Model.FindEntityType(typeof(TEntity));
            if (entityType == null)
            {
                throw new InvalidOperationException($"Type {typeof(TEntity).FullName} was not found in the DbContext model.");
            }

            // Keyless entity types reach this point and throw instead of returning null.
            return entityType.FindPrimaryKey()
                ?? throw new InvalidOperationException($"Type {typeof(TEntity).FullName} had no primary key");
        }

        /// <summary>
        /// Returns one getter per key property, in the key's property order. GetEntityKeyValues,
        /// KeysMatch and the predicate builders all index key value arrays in that same order.
        /// </summary>
        public static Func<TEntity, object>[] GetKeyValueGetters<TEntity>(IKey key) where TEntity : class
        {
            var properties = key.Properties;
            var keyValueGetter = new Func<TEntity, object>[properties.Count];

            for (var index = 0; index < properties.Count; index++)
            {
                // Shadow key properties have no PropertyInfo and cannot be read from the object,
                // so they are rejected here, unlike in BuildKeyPropertyAccess.
                var propertyInfo = properties[index].PropertyInfo;
                if (propertyInfo == null)
                {
                    throw new InvalidOperationException($"Key property '{properties[index].Name}' on '{typeof(TEntity).FullName}' does not have a CLR property.");
                }

                var getter = propertyInfo.GetValueGetter<TEntity>();
                if (getter == null)
                {
                    throw new InvalidOperationException($"Key property getter for '{typeof(TEntity).FullName}.{propertyInfo.Name}' could not be created.");
                }

                keyValueGetter[index] = getter;
            }

            return keyValueGetter;
        }

        /// <summary>
        /// Produces the key as a boxed array in getter order. For a composite key (Id, Version) on
        /// an entity with Id 5 and Version 2 this yields [5, 2], the shape BuildKeyPredicate
        /// expects for one key set.
        /// </summary>
        public static object[] GetEntityKeyValues<TEntity>(IReadOnlyList<Func<TEntity, object>> keyValueGetter, TEntity entity)
        {
            var keyValues = new object[keyValueGetter.Count];
            for (var index = 0; index < keyValueGetter.Count; index++)
            {
                keyValues[index] = keyValueGetter[index](entity);
            }

            return keyValues;
        }

        /// <summary>
        /// Compares with object.Equals, so boxed values must have the same runtime type: an int 5
        /// does not match a long 5. keyValues needs at least as many items as there are getters,
        /// and extra items are ignored.
        /// </summary>
        public static bool KeysMatch<TEntity>(IReadOnlyList<Func<TEntity, object>> keyValueGetter, TEntity entity, IReadOnlyList<object> keyValues)
        {
            for (var index = 0; index < keyValueGetter.Count; index++)
            {
                var entityValue = keyValueGetter[index](entity);
                if (!Equals(entityValue, keyValues[index]))
                {
                    return false;
                }
            }

            return true;
        }

        public static void ApplyPropertyStates(EntityEntry entry, IEnumerable<string> propertyNames)
        {
            // An existing ISet is used as is, with its own comparer. Any other sequence is copied
            // into an ordinal set, so names match case-sensitively.
            var modifiedProperties = propertyNames as ISet<string> ?? new HashSet<string>(propertyNames, StringComparer.Ordinal);
            foreach (var propertyEntry in entry.Properties)
            {
                // Every property is assigned, so properties that are not named are reset to
                // unmodified rather than left as they were. Names that match no property are
                // ignored.
                propertyEntry.IsModified = modifiedProperties.Contains(propertyEntry.Metadata.Name);
            }
        }

        /// <summary>
        /// Sets current values by property name. An unknown name makes entry.Property throw, and a
        /// value rejected by EnsureValueAssignable throws ArgumentException. Values already applied
        /// before a failing one stay applied.
        /// </summary>
        public static void ApplyPropertyValues(EntityEntry entry, IEnumerable<(string PropertyName, object? Value)> propertyValues)
        {
            foreach (var propertyValue in propertyValues)
            {
                var propertyName = propertyValue.PropertyName;
                var value = propertyValue.Value;
                var propertyEntry = entry.Property(propertyName);
                var convertedValue = EnsureValueAssignable(value, propertyEntry.Metadata.ClrType);
                propertyEntry.CurrentValue = convertedValue;
            }
        }

        /// <summary>
        /// Same as the name-based overload, but each property is chosen by a lambda such as e =&gt;
        /// e.Name.
        /// </summary>
        public static void ApplyPropertyValues<TEntity>(
            EntityEntry<TEntity> entry,
            IEnumerable<(Expression<Func<TEntity, object>> PropertyExpression, object? Value)> propertyValues)
            where TEntity : class
        {
            foreach (var propertyValue in propertyValues)
            {
                var propertyExpression = propertyValue.PropertyExpression;
                var value = propertyValue.Value;
                var propertyEntry = entry.Property(propertyExpression);
                var convertedValue = EnsureValueAssignable(value, propertyEntry.Metadata.ClrType);
                propertyEntry.CurrentValue = convertedValue;
            }
        }

        /// <summary>
        /// C# wraps a value-type property in a Convert node when the lambda returns object, as in e
        /// =&gt; e.Id for an int Id. One such node is stripped here. Any body that is not then a
        /// member access, such as a method call, throws.
        /// </summary>
        internal static MemberExpression ExtractMemberExpression(Expression expression, string parameterName)
        {
            if (expression is UnaryExpression unaryExpression &&
                (unaryExpression.NodeType == ExpressionType.Convert || unaryExpression.NodeType == ExpressionType.ConvertChecked))
            {
                expression = unaryExpression.Operand;
            }

            return expression as MemberExpression
                ?? throw new ArgumentException("Property expression must be a member access.", parameterName);
        }

        /// <summary>
        /// No numeric widening is done: an int 5 for a long property throws, because the value must
        /// already be an instance of the property type. Null is accepted only for reference types
        /// and Nullable&lt;T&gt;; for example, null for an int key throws, while null for int? or
        /// string returns null.
        /// </summary>
        internal static object? EnsureValueAssignable(object? value, Type propertyType)
        {
            if (value == null)
            {
                if (propertyType.IsValueType && Nullable.GetUnderlyingType(propertyType) == null)
                {
                    throw new ArgumentException($"Null is not valid for non-nullable property type '{propertyType.FullName}'.", nameof(value));
                }

                return null;
            }

            if (propertyType.IsInstanceOfType(value))
            {
                return value;
            }

            var nullableUnderlyingType = Nullable.GetUnderlyingType(propertyType);
            if (nullableUnderlyingType != null && nullableUnderlyingType.IsInstanceOfType(value))
            {
                return Activator.CreateInstance(propertyType, value);
            }

            throw new ArgumentException($"Value type '{value.GetType().FullName}' cannot be assigned to property type '{propertyType.FullName}'.", nameof(value));
        }

        /// <summary>
        /// A shadow key property is read through EF.Property&lt;T&gt;(entity, name), a call that EF
        /// Core query translation understands, instead of a CLR property access.
        /// </summary>
        internal static Expression BuildKeyPropertyAccess(ParameterExpression parameter, IProperty keyProperty)
        {
            if (keyProperty.PropertyInfo != null)
            {
                return Expression.Property(parameter, keyProperty.PropertyInfo);
            }

            var propertyMethod = EfPropertyMethod.MakeGenericMethod(keyProperty.ClrType);
            return Expression.Call(propertyMethod, parameter, Expression.Constant(keyProperty.Name));
        }

        /// <summary>
        /// Builds key1 == v1 &amp;&amp; key2 == v2 in key property order. For key (Id, Version) and
        /// values [5, 2], the body is entity.Id == 5 &amp;&amp; entity.Version == 2.
        /// </summary>
        internal static Expression BuildKeyPredicateExpression(IKey key, ParameterExpression parameter, IReadOnlyList<object> keyValues)
        {
            if (key.Properties.Count != keyValues.Count)
            {
                throw new ArgumentException(
                    $"Key value count '{keyValues.Count}' does not match primary key count '{key.Properties.Count}'.",
                    nameof(keyValues));
            }

            Expression? predicateExpression = null;
            for (var index = 0; index < key.Properties.Count; index++)
            {
                var keyProperty = key.Properties[index];
                var propertyAccess = BuildKeyPropertyAccess(parameter, keyProperty);
                var typedValue = EnsureValueAssignable(keyValues[index], keyProperty.ClrType);
                // The constant is typed with the property's CLR type, so both operands of Equal
                // have the same type even when typedValue is null.
                var constantExpression = Expression.Constant(typedValue, keyProperty.ClrType);
                var comparison = Expression.Equal(propertyAccess, constantExpression);
                predicateExpression = predicateExpression == null
                    ? comparison
                    : Expression.AndAlso(predicateExpression, comparison);
            }

            // Reached only for a key with no properties and an empty value list.
            return predicateExpression ?? Expression.Constant(false);
        }

        /// <summary>
        /// One key set. Its values must line up with the primary key properties in order, or
        /// BuildKeyPredicateExpression throws.
        /// </summary>
        internal static Expression<Func<TEntity, bool>> BuildKeyPredicate<TEntity>(DbContext dbContext, object[] keyValues)
        {
            var primaryKey = GetPrimaryKey<TEntity>(dbContext);
            var parameter = Expression.Parameter(typeof(TEntity), "entity");
            var body = BuildKeyPredicateExpression(primaryKey, parameter, keyValues);
            return Expression.Lambda<Func<TEntity, bool>>(body, parameter);
        }

        /// <summary>
        /// Lists pass straight through. Other sequences are enumerated once into a list so their
        /// count can be read.
        /// </summary>
        internal static Expression<Func<TEntity, bool>> BuildKeyPredicate<TEntity>(DbContext dbContext, IEnumerable<object[]> keyValues)
        {
            if (keyValues is IReadOnlyList<object[]> readOnlyList)
            {
                return BuildKeyPredicate<TEntity>(dbContext, readOnlyList);
            }

            return BuildKeyPredicate<TEntity>(dbContext, keyValues.ToList());
        }

        internal static Expression<Func<TEntity, bool>> BuildKeyPredicate<TEntity>(DbContext dbContext, IReadOnlyList<object[]> keyValues)
        {
            var primaryKey = GetPrimaryKey<TEntity>(dbContext);
            Expression<Func<TEntity, bool>> predicate;
            // With no key sets, the predicate matches nothing, instead of an empty Contains or OR
            // chain.
            if (keyValues.Count == 0)
            {
                predicate = entity => false;
            }
            else if (primaryKey.Properties.Count == 1)
            {
                // Single-column keys are flattened into one array. For example, sets [1], [2], [3]
                // on an int Id give new[] {1, 2, 3}.Contains(entity.Id).
                var flattenedValues = new object[keyValues.Count];
                for (var index = 0; index < keyValues.Count; index++)
                {
                    var valueSet = keyValues[index] ?? throw new ArgumentException("Key values cannot be null.", nameof(keyValues));
                    if (valueSet.Length != 1)
                    {
                        throw new ArgumentException(
                            $"Key value count '{valueSet.Length}' does not match primary key count '{primaryKey.Properties.Count}'.",
                            nameof(keyValues));
                    }

                    flattenedValues[index] = valueSet[0];
                }

                predicate = BuildSingleKeyPredicate<TEntity>(primaryKey.Properties[0], flattenedValues);
            }
            else
            {
                // Composite keys get one AND group per set, joined with OrElse. Sets [1, 2] and
                // [3, 4] give (Id == 1 && Version == 2) || (Id == 3 && Version == 4). Each set's
                // length is checked inside BuildKeyPredicateExpression.
                var parameter = Expression.Parameter(typeof(TEntity), "entity");
                Expression? body = null;
                foreach (var keyValueSet in keyValues)
                {
                    var safeKeyValueSet = keyValueSet ?? throw new ArgumentException("Key values cannot be null.", nameof(keyValues));
                    var predicateExpression = BuildKeyPredicateExpression(primaryKey, parameter, safeKeyValueSet);
                    body = body == null ? predicateExpression : Expression.OrElse(body, predicateExpression);
                }

                predicate = Expression.Lambda<Func<TEntity, bool>>(body ?? Expression.Constant(false), parameter);
            }

            return predicate;
        }

        private static Expression<Func<TEntity, bool>> BuildSingleKeyPredicate<TEntity>(IProperty keyProperty, IReadOnlyList<object> keyValues)
        {
            if (keyValues.Count == 0)
            {
                return entity => false;
            }

            var keyType = keyProperty.ClrType;
            // An array of the exact key type, not object[], lets Contains be closed over that type
            // so its element type matches the property access. Each value is checked as it is
            // stored, so a mistyped or null value throws before any expression is built.
            var typedValues = Array.CreateInstance(keyType, keyValues.Count);
            for (var index = 0; index < keyValues.Count; index++)
            {
                typedValues.SetValue(EnsureValueAssignable(keyValues[index], keyType), index);
            }

            var parameter = Expression.Parameter(typeof(TEntity), "entity");
            var propertyAccess = BuildKeyPropertyAccess(parameter, keyProperty);
            var containsMethod = EnumerableContainsMethod.MakeGenericMethod(keyType);
            var call = Expression.Call(containsMethod, Expression.Constant(typedValues), propertyAccess);
            return Expression.Lambda<Func<TEntity, bool>>(call, parameter);
        }

        private static MethodInfo ResolveEfPropertyMethod()
        {
            // Takes the first public static generic EF.Property whose parameters are (object,
            // string), the form BuildKeyPropertyAccess calls with the entity and the property
            // name.
            var methods = typeof(EF).GetMethods(BindingFlags.Public | BindingFlags.Static);
            foreach (var method in methods)
            {
                if (!method.IsGenericMethodDefinition || !string.Equals(method.Name, nameof(EF.Property), StringComparison.Ordinal))
                {
                    continue;
                }

                var parameters = method.GetParameters();
                if (parameters.Length != 2)
                {
                    continue;
                }

                if (parameters[0].ParameterType != typeof(object) || parameters[1].ParameterType != typeof(string))
                {
                    continue;
                }

                return method;
            }

            throw new InvalidOperationException("EF.Property method was not found.");
        }

        private static MethodInfo ResolveEnumerableContainsMethod()
        {
            var methods = typeof(Enumerable).GetMethods(BindingFlags.Public | BindingFlags.Static);
            foreach (var method in methods)
            {
                if (!method.IsGenericMethodDefinition || !string.Equals(method.Name, nameof(Enumerable.Contains), StringComparison.Ordinal))
                {
                    continue;
                }

                var parameters = method.GetParameters();
                // The two-parameter generic Contains is the (source, value) overload. The overload
                // with an extra comparer has three parameters and is skipped.
                if (parameters.Length == 2)
                {
                    return method;
                }
            }

            throw new InvalidOperationException("Enumerable.Contains method was not found.");
        }
    }
}
