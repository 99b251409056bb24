// Stand-in for the host framework's data set type (Syrofen.Domain): the element type table with
// names and parents, the support element type names, and the result record types, read from the
// schema file ResultRecordTypes.json that ships beside the calculation's library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Syrofen.Domain
{
    public enum FieldDataType
    {
        DoubleField,
        IntegerField,
        BooleanField,
        IdCollectionField,
        CollectionField
    }

    public interface IDomainDataSetType
    {
        IResultRecordType ResultRecordType(string resultRecordTypeName);

        IDomainElementType DomainElementType(string domainElementTypeName);

        IDomainElementType DomainElementType(int domainElementTypeID);
    }

    public interface IDomainElementType
    {
        int ParentID { get; }

        string Name { get; }
    }

    public interface IResultRecordType
    {
        IFieldType FieldType(string fieldTypeName);
    }

    public interface IFieldType
    {
        FieldDataType FieldDataType();
    }

    public interface IResultFieldType : IFieldType
    {
    }

    internal sealed class DomainDataSetType : IDomainDataSetType
    {
        private const string SchemaFileName = "ResultRecordTypes.json";

        private static readonly Dictionary<int, ElementType> s_elementTypes = new Dictionary<int, ElementType>
        {
            { 1, new ElementType("BaseIdahoNode", 0) },
            { 52, new ElementType("IdahoTank", 1) },
            { 54, new ElementType("IdahoFireHydrant", 1) },
            { 55, new ElementType("IdahoJunction", 1) },
            { 56, new ElementType("IdahoReservoir", 1) },
            { 60, new ElementType("IdahoFCV", 1) },
            { 61, new ElementType("IdahoTCV", 1) },
            { 62, new ElementType("IdahoGPV", 1) },
            { 64, new ElementType("IdahoPRV", 1) },
            { 65, new ElementType("IdahoPSV", 1) },
            { 68, new ElementType("IdahoPump", 1) },
            { 73, new ElementType("IdahoPRS", 1) },
            { 74, new ElementType("IdahoTeeSplit", 1) },
            { 69, new ElementType("IdahoPipe", 0) },
            { 71, new ElementType("PressureIsolationValve", 0) },
            { 600, new ElementType("GasJunction", 0) },
            { 601, new ElementType("GasSource", 0) },
            { 602, new ElementType("GasClosableNode", 0) },
            { 603, new ElementType("GasPipe", 0) }
        };

        private static readonly Dictionary<string, int> s_supportElementTypeIDs = new Dictionary<string, int>
        {
            { "CriticalityStudyGroup", 64 },
            { "CriticalityStudy", 65 },
            { "GasPipeType", 300 }
        };

        private Dictionary<string, RecordType> m_resultRecordTypes;

        public IDomainElementType DomainElementType(int domainElementTypeID)
        {
            return s_elementTypes[domainElementTypeID];
        }

        public IDomainElementType DomainElementType(string domainElementTypeName)
        {
            foreach (ElementType type in s_elementTypes.Values)
            {
                if (type.Name == domainElementTypeName)
                {
                    return type;
                }
            }
            return null;
        }

        public int SupportElementTypeID(string supportElementTypeName)
        {
            return s_supportElementTypeIDs[supportElementTypeName];
        }

        /// <summary>
        /// The schema maps each record type to its fields; a field is a data type name, or for a
        /// collection of rows the list of its column names.
        /// </summary>
        public IResultRecordType ResultRecordType(string resultRecordTypeName)
        {
            if (m_resultRecordTypes == null)
            {
                m_resultRecordTypes = new Dictionary<string, RecordType>();
                string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, SchemaFileName));
                using (JsonDocument document = JsonDocument.Parse(schema))
                {
                    foreach (JsonProperty recordType in document.RootElement.EnumerateObject())
                    {
                        RecordType record = new RecordType();
                        foreach (JsonProperty field in recordType.Value.EnumerateObject())
                        {
                            record.Fields[field.Name] = field.Value.ValueKind == JsonValueKind.Array
                                ? new ResultFieldType(FieldDataType.CollectionField, JsonSerializer.Deserialize<string[]>(field.Value.GetRawText()))
                                : new ResultFieldType(Enum.Parse<FieldDataType>(field.Value.GetString()), new string[0]);
                        }
                        m_resultRecordTypes[recordType.Name] = record;
                    }
                }
            }
            return m_resultRecordTypes[resultRecordTypeName];
        }

        private sealed class ElementType : IDomainElementType
        {
            public ElementType(string name, int parentID)
            {
                Name = name;
                ParentID = parentID;
            }

            public int ParentID { get; private set; }

            public string Name { get; private set; }
        }

        private sealed class RecordType : IResultRecordType
        {
            public readonly Dictionary<string, ResultFieldType> Fields = new Dictionary<string, ResultFieldType>();

            public IFieldType FieldType(string fieldTypeName)
            {
                return Fields[fieldTypeName];
            }
        }
    }

    internal sealed class ResultFieldType : IResultFieldType
    {
        private readonly FieldDataType m_dataType;

        public ResultFieldType(FieldDataType dataType, string[] columns)
        {
            m_dataType = dataType;
            Columns = columns;
        }

        public string[] Columns { get; private set; }

        public FieldDataType FieldDataType()
        {
            return m_dataType;
        }
    }
}
