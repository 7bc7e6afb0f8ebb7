/*
 * Resolves type names read from a serialized save to types, trying the running assembly's full
 * name before the name recorded in the stream. Any resolved type that falls outside an allowed set
 * is rejected with a SerializationException.
 */
using System.Runtime.Serialization;
using System.Reflection;
using UnityEngine;
using Assets.Scripts.Models;

using System;
using System.Linq;

public sealed class VersionDeserializationBinder : SerializationBinder
{
	public override Type BindToType(string assemblyName, string typeName)
    {
        if (!string.IsNullOrEmpty(assemblyName) && !string.IsNullOrEmpty(typeName))
        {
            Type typeToDeserialize = null;
            string savedAssemblyName = assemblyName;
           
            // The running assembly is tried first, so a save that recorded another assembly name
            // can still bind to the current types.
            assemblyName = Assembly.GetExecutingAssembly().FullName;
    
            typeToDeserialize = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName))
                ?? Type.GetType(String.Format("{0}, {1}", typeName, savedAssemblyName));
            // Also covers the case where neither lookup found the type.
            if (typeToDeserialize == null || !IsSaveType(typeToDeserialize))
            {
                throw new SerializationException("Not a type of a save: " + typeName);
            }
            return typeToDeserialize;
        }

        return null;
    }

    // The game's and the engine's types, and the system's values and generic collections of them.
    private static bool IsSaveType(Type type)
    {
        if (type.IsArray)
        {
            // Arrays are judged by their element type; int[][] recurses twice down to int.
            return IsSaveType(type.GetElementType());
        }
        // List<int> passes, but Dictionary<string, object> fails because object is not in the
        // allowed set.
        if (type.IsGenericType && !type.GetGenericArguments().All(IsSaveType))
        {
            return false;
        }
        return type.Assembly == typeof(VersionDeserializationBinder).Assembly || type.Assembly == typeof(Vector3).Assembly
            || type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid)
            || type == typeof(DateTime) || type == typeof(TimeSpan) || type.Namespace == "System.Collections.Generic"
            || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>));
    }
}
