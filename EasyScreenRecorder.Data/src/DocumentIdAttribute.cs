using System;

namespace EasyScreenRecorder.Data
{
    /// <summary>Marks the property of a document type that holds the document id.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DocumentIdAttribute : Attribute
    {
    }
}
