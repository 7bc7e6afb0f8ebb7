/*
 * Serialization surrogates that let a formatter write Unity Color values as four floats and
 * DateTime values as one formatted string, and rebuild them on read.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using UnityEngine;

sealed class ColorSerializationSurrogate : ISerializationSurrogate
{
    // Method called to serialize a Color object
    public void GetObjectData(System.Object obj,
                                SerializationInfo info, StreamingContext context)
    {

        Color c = (Color)obj;
        info.AddValue("r", c.r);
        info.AddValue("g", c.g);
        info.AddValue("b", c.b);
        info.AddValue("a", c.a);
    }

    // Method called to deserialize a Color object
    public System.Object SetObjectData(System.Object obj,
                            SerializationInfo info, StreamingContext context,
                            ISurrogateSelector selector)
    {

        // Color is a struct, so the cast yields a copy; the filled copy is put back into obj and
        // returned, otherwise the caller would not receive the values.
        Color c = (Color)obj;
        c.r = (float)info.GetValue("r", typeof(float));
        c.g = (float)info.GetValue("g", typeof(float));
        c.b = (float)info.GetValue("b", typeof(float));
        c.a = (float)info.GetValue("a", typeof(float));
        obj = c;
        return obj;
    }
}

sealed class DateTimeSerializationSurrogate : ISerializationSurrogate
{
    // Method called to serialize a DateTime object
    public void GetObjectData(System.Object obj,
                                SerializationInfo info, StreamingContext context)
    {

        var serialised = (DateTime)obj;
        // Writing and reading share this format string, so changing one without the other leaves
        // saved values that no longer parse.
        info.AddValue("Time", serialised.ToString("yy-mm-dd HH:MM"));
    }

    // Method called to deserialize a DateTime object
    public System.Object SetObjectData(System.Object obj,
                            SerializationInfo info, StreamingContext context,
                            ISurrogateSelector selector)
    {

        // The incoming value is discarded; the result comes entirely from the parsed string.
        var dateTime = (DateTime)obj;
        dateTime = DateTime.ParseExact(info.GetString("Time"), "yy-mm-dd HH:MM", null);
        obj = dateTime;
        return obj;
    }
}
