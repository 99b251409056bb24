// Stand-in for the host framework's library helpers (Syrofen.Support.Library): array and
// dictionary helpers, plane geometry, percentages, tracing to standard error, and the data
// source connection properties. Plain versions of what the project's code calls.
using System;
using System.Collections.Generic;
using System.IO;
using Syrofen.Support.Support;

namespace Syrofen.Support.Library
{
    public static class ArrayLibrary
    {
        public static T[] Combine<T>(T[] first, T[] second)
        {
            T[] combined = new T[first.Length + second.Length];
            first.CopyTo(combined, 0);
            second.CopyTo(combined, first.Length);
            return combined;
        }
    }

    public static class DictionaryLibrary
    {
        public static IDictionary<TKey, TValue> NewDictionary<TKey, TValue>(int capacity)
        {
            return new Dictionary<TKey, TValue>(capacity);
        }
    }

    public static class MathLibrary
    {
        /// <summary>Whole percent of position in total; 100 when total is 0.</summary>
        public static int ComputePercentage(int position, int total)
        {
            return total == 0 ? 100 : position * 100 / total;
        }

        /// <summary>Straight distance between two points.</summary>
        public static double CalculateLineLength(GeometryPoint start, GeometryPoint stop)
        {
            return Math.Sqrt((stop.X - start.X) * (stop.X - start.X) + (stop.Y - start.Y) * (stop.Y - start.Y));
        }
    }

    public enum HmTraceLevel
    {
        Error
    }

    public static class TraceLibrary
    {
        public static void WriteLine(HmTraceLevel level, object source, string methodName, string message)
        {
            Console.Error.WriteLine("{0} {1}.{2}: {3}", level, source.GetType().Name, methodName, message);
        }
    }

    public enum ConnectionProperty
    {
        DatabasePathAndFileName,
        ConnectionType
    }

    public enum ConnectionType
    {
        Database
    }

    public interface IDataSourceConnection
    {
        object GetConnectionProperty(ConnectionProperty connectionProperty);
    }

    public static class ConnectionPropertyHelper
    {
        /// <summary>The path and file name without its extension.</summary>
        public static string GetFileNameWithNoDatabaseExtension(string databasePathAndFileName, ConnectionType connectionType)
        {
            return Path.Combine(Path.GetDirectoryName(databasePathAndFileName), Path.GetFileNameWithoutExtension(databasePathAndFileName));
        }
    }
}
