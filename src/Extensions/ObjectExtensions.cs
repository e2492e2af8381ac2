/*
 * Reads a public property named Tag from any object by reflection and returns it cast to T. It
 * yields null when the value isn't a T, and throws when the type has no Tag property.
 */
using System;
using System.Reflection;

namespace BelroNex.Extensions
{
    public static class ObjectExtensions
    {
        public static T GetTag<T>(this object obj) where T : class
        {
            var propTag = obj?.GetType().GetProperty("Tag");
            // A null obj also reaches this throw, since the ?. chain leaves propTag null.
            if (propTag == null)
            {
                throw new NotImplementedException($"Type doesn't have a Tag property: {obj?.GetType().Name}");
            }

            return propTag.GetValue(obj) as T;
        }
    }
}
