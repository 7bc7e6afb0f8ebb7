/*
 * Lets .NET binary serialization write a Unity Vector3 as three floats named x, y and z, and read
 * them back.
 */
using System.Runtime.Serialization;
using UnityEngine;

using System;

internal sealed class Vector3SerializationSurrogate : ISerializationSurrogate
{
	public void GetObjectData( System.Object obj, SerializationInfo info, StreamingContext context)
	{
		Vector3 v3 = (Vector3)obj;

        info.AddValue("x", v3.x);
        info.AddValue("y", v3.y);
        info.AddValue("z", v3.z);
    }

    /// <summary>
    /// Vector3 is a struct, so the cast gives a copy; the filled copy is boxed again and returned,
    /// and the caller must use that return value.
    /// </summary>
    public System.Object SetObjectData(System.Object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
    {
        Vector3 v3 = (Vector3)obj;
        v3.x = (float)info.GetValue("x", typeof(float));
        v3.y = (float)info.GetValue("y", typeof(float));
        v3.z = (float)info.GetValue("z", typeof(float));
        obj = v3;
        return obj;
    }
}
