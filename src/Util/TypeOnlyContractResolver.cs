using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Bradenix.Util
{
    /// <summary>
    /// Writes only the members that T itself declares, among them the const "action" field that
    /// each request model carries; inherited members are left out. Other types are written as
    /// usual.
    /// </summary>
    public class TypeOnlyContractResolver<T> : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var properties = base.CreateProperties(type, memberSerialization);
            return type == typeof(T) ? properties.Where(property => property.DeclaringType == typeof(T)).ToList() : properties;
        }
    }
}
