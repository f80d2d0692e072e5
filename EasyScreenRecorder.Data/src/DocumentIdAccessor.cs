using System;
using System.Linq;
using System.Reflection;

namespace EasyScreenRecorder.Data
{
    /// <summary>
    /// Reads and writes the [DocumentId] property of a document type (long or int). A type
    /// without one reads as 0, and writing to it does nothing.
    /// </summary>
    public static class DocumentIdAccessor<T>
    {
        private static readonly PropertyInfo IdProperty = typeof(T)
            .GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(M => M.IsDefined(typeof(DocumentIdAttribute), true));

        public static long Get(T Doc)
        {
            if (IdProperty == null || Doc == null)
                return 0;
            return Convert.ToInt64(IdProperty.GetValue(Doc));
        }

        public static void Set(T Doc, long Id)
        {
            if (IdProperty == null || Doc == null || !IdProperty.CanWrite)
                return;
            IdProperty.SetValue(Doc, Convert.ChangeType(Id, IdProperty.PropertyType));
        }
    }
}
