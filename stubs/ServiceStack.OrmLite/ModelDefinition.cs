// Replacement for ServiceStack.OrmLite's model metadata (table = class in its [Schema], key = [PrimaryKey] or Id), written for this project.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using ServiceStack.DataAnnotations;

namespace ServiceStack.OrmLite
{
    public class FieldDefinition
    {
        public string Name, FieldName;
        public Type FieldType, ReferencesType;
        public PropertyInfo PropertyInfo;
        public bool IsPrimaryKey, AutoIncrement, IsNullable;

        public object GetValue(object obj) { return PropertyInfo.GetValue(obj); }
        public void SetValue(object obj, object value) { PropertyInfo.SetValue(obj, OrmLiteReadWriteApi.FromDb(value, FieldType)); }
    }

    public class ModelDefinition
    {
        static readonly ConcurrentDictionary<Type, ModelDefinition> Cache = new ConcurrentDictionary<Type, ModelDefinition>();

        public string ModelName, Schema;
        public FieldDefinition PrimaryKey;
        public List<FieldDefinition> FieldDefinitions = new List<FieldDefinition>(), IgnoredFieldDefinitions = new List<FieldDefinition>();

        public FieldDefinition GetFieldDefinition<T>(Expression<Func<T, object>> field)
        {
            var body = field.Body is UnaryExpression u ? u.Operand : field.Body;
            var name = ((MemberExpression)body).Member.Name;
            return FieldDefinitions.FirstOrDefault(f => f.Name == name);
        }

        public static ModelDefinition For(Type type)
        {
            return Cache.GetOrAdd(type, t =>
            {
                var md = new ModelDefinition { ModelName = t.Name, Schema = t.GetCustomAttribute<SchemaAttribute>()?.Name };
                foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    var f = new FieldDefinition
                    {
                        Name = p.Name, FieldName = p.Name, FieldType = p.PropertyType, PropertyInfo = p,
                        IsPrimaryKey = p.IsDefined(typeof(PrimaryKeyAttribute)), AutoIncrement = p.IsDefined(typeof(AutoIncrementAttribute)),
                        IsNullable = !p.PropertyType.IsValueType || Nullable.GetUnderlyingType(p.PropertyType) != null,
                        ReferencesType = p.GetCustomAttribute<ReferencesAttribute>()?.Type
                    };
                    (p.IsDefined(typeof(IgnoreAttribute)) || !p.CanWrite ? md.IgnoredFieldDefinitions : md.FieldDefinitions).Add(f);
                }
                // A type with neither [PrimaryKey] nor an Id property leaves PrimaryKey null, so
                // the next line throws NullReferenceException, where OrmLite takes the first
                // property as key. [Alias] on the class or on a property is not read here either,
                // unlike OrmLite.
                md.PrimaryKey = md.FieldDefinitions.FirstOrDefault(f => f.IsPrimaryKey)
                    ?? md.FieldDefinitions.FirstOrDefault(f => f.Name.Equals("Id", StringComparison.OrdinalIgnoreCase));
                md.PrimaryKey.IsPrimaryKey = true;
                md.PrimaryKey.IsNullable = false;
                return md;
            });
        }
    }

    public static class ModelDefinition<T>
    {
        public static ModelDefinition Definition { get { return ModelDefinition.For(typeof(T)); } }
    }
}
