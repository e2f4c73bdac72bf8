// Replacement for ServiceStack.OrmLite's data annotations, written for this project.
using System;

namespace ServiceStack.DataAnnotations
{
    public class SchemaAttribute : Attribute
    {
        public string Name;
        public SchemaAttribute(string name) { Name = name; }
    }

    public class AutoIncrementAttribute : Attribute { }

    public class PrimaryKeyAttribute : Attribute { }

    public class IgnoreAttribute : Attribute { }

    public class ReferencesAttribute : Attribute
    {
        public Type Type;
        public ReferencesAttribute(Type type) { Type = type; }
    }
}
