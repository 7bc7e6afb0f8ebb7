/*
 * Binds every deserialized type name to the assembly that is running now, whatever assembly name
 * the stream recorded.
 */
using System.Runtime.Serialization;
using System.Reflection;
using UnityEngine;
using Assets.Scripts.Models;

using System;

public sealed class VersionDeserializationBinder : SerializationBinder
{
	public override Type BindToType(string assemblyName, string typeName)
    {
        // Returns null when either name is empty; Type.GetType also gives null for a type name it
        // cannot find.
        if (!string.IsNullOrEmpty(assemblyName) && !string.IsNullOrEmpty(typeName))
        {
            Type typeToDeserialize = null;
           
            assemblyName = Assembly.GetExecutingAssembly().FullName;
    
            typeToDeserialize = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
            return typeToDeserialize;
        }

        return null;
    }
}
