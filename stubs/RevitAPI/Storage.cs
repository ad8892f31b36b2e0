// Stand-in for Revit's API (RevitAPI.dll): extensible storage (schemas live for the process) and the Plumbing namespace.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public class Schema
    {
        static readonly Dictionary<Guid, Schema> registry = new Dictionary<Guid, Schema>();
        internal readonly Dictionary<string, Field> fields = new Dictionary<string, Field>();
        internal Schema(Guid guid, string name) { GUID = guid; SchemaName = name; }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public static Schema Lookup(Guid guid) { lock (registry) return registry.TryGetValue(guid, out var s) ? s : null; }
        internal static void Register(Schema s) { lock (registry) { if (registry.ContainsKey(s.GUID)) throw new Exceptions.ArgumentException("A schema with this GUID already exists."); registry[s.GUID] = s; } }
        public Field GetField(string fieldName) => fields.TryGetValue(fieldName, out var f) ? f : null;
    }

    public class Field
    {
        internal Field(Schema s, string name, Type t) { Schema = s; FieldName = name; ValueType = t; }
        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public class FieldBuilder { internal FieldBuilder() { } }

    public class SchemaBuilder
    {
        readonly Guid guid; string name; readonly List<(string n, Type t)> fields = new List<(string, Type)>();
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        public SchemaBuilder SetSchemaName(string schemaName) { name = schemaName; return this; }
        /// <summary>
        /// Access levels are ignored here, while Revit restricts reads and writes of Vendor or
        /// Application schemas to the matching add-in.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) => this;
        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) { fields.Add((fieldName, fieldType)); return new FieldBuilder(); }
        public Schema Finish()
        {
            var s = new Schema(guid, name);
            foreach (var f in fields) s.fields[f.n] = new Field(s, f.n, f.t);
            Schema.Register(s);
            return s;
        }
    }

    /// <summary>An element holds one entity per schema; GetEntity gives a copy, SetEntity replaces.</summary>
    public class Entity
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema ?? throw new Exceptions.ArgumentException("The schema is null."); }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public void Set<T>(Field field, T value)
        {
            Own(field);
            if (!field.ValueType.IsAssignableFrom(typeof(T))) throw new Exceptions.ArgumentException("Field '" + field.FieldName + "' holds " + field.ValueType.Name + ".");
            values[field.FieldName] = value;
        }
        public T Get<T>(Field field)
        {
            Own(field);
            return values.TryGetValue(field.FieldName, out var v) ? (T)v : typeof(T) == typeof(string) ? (T)(object)"" : default;
        }
        void Own(Field f) { if (Schema == null || f == null || f.Schema != Schema) throw new Exceptions.ArgumentException("The field does not belong to this entity's schema."); }
        internal Entity Clone() { var e = new Entity(Schema); foreach (var kv in values) e.values[kv.Key] = kv.Value; return e; }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    internal static class PlumbingNamespace { }
}
