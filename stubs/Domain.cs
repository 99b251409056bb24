// Stand-in for the host framework's data set (Syrofen.Domain): a data set opened from a JSON model
// file, its element managers, fields found by name, filtered and sorted id selection, collection
// fields as table rows, the element type table and the result record types read from the schema
// file that ships with the calculation. Plain versions of what the project's code calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.Json;
using Syrofen.Support.Library;
using Syrofen.Support.Support;
using Syrofen.Support.Units;

namespace Syrofen.Domain
{
    public enum DomainElementType
    {
        IdahoTank = 52,
        IdahoFireHydrant = 54,
        IdahoJunction = 55,
        IdahoReservoir = 56,
        IdahoFCV = 60,
        IdahoPRV = 64,
        IdahoPSV = 65,
        IdahoPump = 68,
        IdahoPipe = 69,
        IdahoPRS = 73,
        IdahoTeeSplit = 74
    }

    public interface IDomainDataSet
    {
        int Id { get; }

        IFieldManager FieldManager { get; }

        ISelectionSetManager SelectionSetManager { get; }

        IDomainDataSetManager DomainDataSetManager { get; }

        IDomainElementManager DomainElementManager(int domainElementTypeID);

        ISupportElementManager SupportElementManager(int supportElementTypeID);

        ISupportElementManager SupportElementManager(string supportElementTypeName);

        int DomainElementTypeID(int elementID);

        bool Exists(int elementID);

        IDomainDataSetType DomainDataSetType();
    }

    public interface IFieldManager
    {
        IField ResultField(string fieldName, string numericalEngineTypeName, string resultRecordTypeName);

        IField DomainElementField(string fieldName, string dataSetTypeName, string domainElementTypeName);

        IField DomainElementField(string fieldName, int dataSetTypeID, int domainElementTypeID);

        IField SupportElementField(string fieldName, int supportElementTypeID);
    }

    public interface IDomainDataSetManager
    {
        object DataSource { get; }
    }

    public interface IDomainElementManager
    {
        IField DomainElementField(string fieldName, string dataSetTypeName);

        IField ModelingElementField(string fieldName);

        IHmIDDelayedCollection SelectElementIDs(SortContextCollection sortContext, FilterContextCollection filterContext);
    }

    public interface ISupportElementManager
    {
        IDomainDataSet DomainDataSet { get; }

        IField SupportElementField(string fieldName);

        HmIDCollection ElementIDs();
    }

    public interface ISelectionSetManager
    {
        bool Exists(int selectionSetID);

        IField ModelingElementField(string fieldName);
    }

    public interface IUnitizedField : IField
    {
        UnitConversionManager.UnitIndex WorkingUnitIndex { set; }

        double GetDoubleValue(int id);
    }

    public interface IGeometryPointField : IField
    {
        GeometryPoint GetPoint(int id);
    }

    public interface ICollectionFieldListManager
    {
        int Count { get; }

        IField Field(string fieldName);
    }

    /// <summary>
    /// The data set of one model file. Elements, support elements and selection sets share one id
    /// space; a value the file does not give reads as null.
    /// </summary>
    public class DomainDataSet : IDomainDataSet, IFieldManager, IDomainDataSetManager, IDataSourceConnection
    {
        private const int DomainKind = 0;
        private const int SupportKind = 1;
        private const int SelectionSetKind = 2;

        private readonly string m_pathAndFileName;
        private readonly Dictionary<int, ModelElement> m_elements = new Dictionary<int, ModelElement>();
        private readonly HmIDCollection m_scenarioIDs = new HmIDCollection();
        private DomainDataSetType m_dataSetType;

        public DomainDataSet(string modelPathAndFileName)
        {
            m_pathAndFileName = modelPathAndFileName;
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(modelPathAndFileName)))
            {
                JsonElement root = document.RootElement;
                Id = root.GetProperty("dataSetId").GetInt32();
                foreach (JsonElement scenario in root.GetProperty("scenarios").EnumerateArray())
                {
                    m_scenarioIDs.Add(scenario.GetInt32());
                }
                ReadElements(root, "elements", DomainKind);
                ReadElements(root, "supportElements", SupportKind);
                ReadElements(root, "selectionSets", SelectionSetKind);
            }
        }

        public int Id { get; private set; }

        public IFieldManager FieldManager
        {
            get { return this; }
        }

        public ISelectionSetManager SelectionSetManager
        {
            get { return new SelectionSets(this); }
        }

        public IDomainDataSetManager DomainDataSetManager
        {
            get { return this; }
        }

        public object DataSource
        {
            get { return this; }
        }

        /// <summary>The scenario ids the model file lists.</summary>
        public HmIDCollection ScenarioIDs()
        {
            return new HmIDCollection(m_scenarioIDs);
        }

        public IDomainElementManager DomainElementManager(int domainElementTypeID)
        {
            return new ElementManager(this, domainElementTypeID, DomainKind);
        }

        public ISupportElementManager SupportElementManager(int supportElementTypeID)
        {
            return new ElementManager(this, supportElementTypeID, SupportKind);
        }

        public ISupportElementManager SupportElementManager(string supportElementTypeName)
        {
            return SupportElementManager(((DomainDataSetType)DomainDataSetType()).SupportElementTypeID(supportElementTypeName));
        }

        public int DomainElementTypeID(int elementID)
        {
            ModelElement element;
            return m_elements.TryGetValue(elementID, out element) ? element.TypeId : 0;
        }

        public bool Exists(int elementID)
        {
            ModelElement element;
            return m_elements.TryGetValue(elementID, out element) && element.Kind != SelectionSetKind;
        }

        public IDomainDataSetType DomainDataSetType()
        {
            if (m_dataSetType == null)
            {
                m_dataSetType = new DomainDataSetType();
            }
            return m_dataSetType;
        }

        public IField ResultField(string fieldName, string numericalEngineTypeName, string resultRecordTypeName)
        {
            return new ElementField(this, fieldName);
        }

        public IField DomainElementField(string fieldName, string dataSetTypeName, string domainElementTypeName)
        {
            return new ElementField(this, fieldName);
        }

        public IField DomainElementField(string fieldName, int dataSetTypeID, int domainElementTypeID)
        {
            return new ElementField(this, fieldName);
        }

        public IField SupportElementField(string fieldName, int supportElementTypeID)
        {
            return new ElementField(this, fieldName);
        }

        public object GetConnectionProperty(ConnectionProperty connectionProperty)
        {
            if (connectionProperty == ConnectionProperty.ConnectionType)
            {
                return ConnectionType.Database;
            }
            return m_pathAndFileName;
        }

        /// <summary>Every domain element id, ascending.</summary>
        internal HmIDCollection DomainElementIDs()
        {
            return ElementIDs(-1, DomainKind);
        }

        /// <summary>The ids of one type (any type for -1) and kind, ascending.</summary>
        internal HmIDCollection ElementIDs(int typeId, int kind)
        {
            List<int> ids = new List<int>();
            foreach (KeyValuePair<int, ModelElement> pair in m_elements)
            {
                if (pair.Value.Kind == kind && (typeId == -1 || pair.Value.TypeId == typeId))
                {
                    ids.Add(pair.Key);
                }
            }
            ids.Sort();
            return ToCollection(ids);
        }

        private static HmIDCollection ToCollection(List<int> ids)
        {
            HmIDCollection result = new HmIDCollection(ids.Count);
            foreach (int id in ids)
            {
                result.Add(id);
            }
            return result;
        }

        internal bool IsSelectionSet(int id)
        {
            ModelElement element;
            return m_elements.TryGetValue(id, out element) && element.Kind == SelectionSetKind;
        }

        /// <summary>The value the file gives the element for the field, or null.</summary>
        internal object Value(int id, string fieldName)
        {
            ModelElement element;
            object value = null;
            if (m_elements.TryGetValue(id, out element))
            {
                element.Values.TryGetValue(fieldName, out value);
            }
            return value;
        }

        private void ReadElements(JsonElement root, string name, int kind)
        {
            JsonElement list;
            if (!root.TryGetProperty(name, out list))
            {
                return;
            }
            foreach (JsonElement item in list.EnumerateArray())
            {
                ModelElement element = new ModelElement();
                element.Kind = kind;
                JsonElement type;
                if (item.TryGetProperty("type", out type))
                {
                    element.TypeId = type.GetInt32();
                }
                foreach (JsonProperty property in item.EnumerateObject())
                {
                    element.Values[property.Name] = ReadValue(property.Name, property.Value);
                }
                m_elements.Add(item.GetProperty("id").GetInt32(), element);
            }
        }

        private object ReadValue(string name, JsonElement value)
        {
            int whole;
            switch (value.ValueKind)
            {
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return value.GetBoolean();
                case JsonValueKind.Number:
                    return value.TryGetInt32(out whole) ? (object)whole : value.GetDouble();
                case JsonValueKind.String:
                    return value.GetString();
                case JsonValueKind.Object:
                    return new GeometryPoint(value.GetProperty("x").GetDouble(), value.GetProperty("y").GetDouble());
                case JsonValueKind.Array:
                    if (value.GetArrayLength() == 0 ? name.EndsWith("Collection") : value[0].ValueKind == JsonValueKind.Object)
                    {
                        return ReadRows(value);
                    }
                    HmIDCollection ids = new HmIDCollection(value.GetArrayLength());
                    foreach (JsonElement id in value.EnumerateArray())
                    {
                        ids.Add(id.GetInt32());
                    }
                    return ids;
                default:
                    return null;
            }
        }

        private ICollectionFieldListManager ReadRows(JsonElement rows)
        {
            DataTable table = new DataTable();
            foreach (JsonElement row in rows.EnumerateArray())
            {
                foreach (JsonProperty property in row.EnumerateObject())
                {
                    if (!table.Columns.Contains(property.Name))
                    {
                        table.Columns.Add(property.Name, typeof(object));
                    }
                }
            }
            foreach (JsonElement row in rows.EnumerateArray())
            {
                DataRow dataRow = table.NewRow();
                foreach (JsonProperty property in row.EnumerateObject())
                {
                    dataRow[property.Name] = ReadValue(property.Name, property.Value) ?? DBNull.Value;
                }
                table.Rows.Add(dataRow);
            }
            return new CollectionFieldListManagerBase(this, table);
        }

        private sealed class ModelElement
        {
            public int TypeId;
            public int Kind;
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        }

        /// <summary>The elements of one type, domain or support.</summary>
        private sealed class ElementManager : IDomainElementManager, ISupportElementManager
        {
            private readonly DomainDataSet m_dataSet;
            private readonly int m_typeId;
            private readonly int m_kind;

            public ElementManager(DomainDataSet dataSet, int typeId, int kind)
            {
                m_dataSet = dataSet;
                m_typeId = typeId;
                m_kind = kind;
            }

            public IDomainDataSet DomainDataSet
            {
                get { return m_dataSet; }
            }

            public IField DomainElementField(string fieldName, string dataSetTypeName)
            {
                return new ElementField(m_dataSet, fieldName);
            }

            public IField ModelingElementField(string fieldName)
            {
                return new ElementField(m_dataSet, fieldName);
            }

            public IField SupportElementField(string fieldName)
            {
                return new ElementField(m_dataSet, fieldName);
            }

            public HmIDCollection ElementIDs()
            {
                return m_dataSet.ElementIDs(m_typeId, m_kind);
            }

            public IHmIDDelayedCollection SelectElementIDs(SortContextCollection sortContext, FilterContextCollection filterContext)
            {
                List<int> ids = new List<int>(ElementIDs());
                ids.RemoveAll(id => !filterContext.Accepts(id));
                ids.Sort(sortContext.Compare);
                return ToCollection(ids);
            }
        }

        private sealed class SelectionSets : ISelectionSetManager
        {
            private readonly DomainDataSet m_dataSet;

            public SelectionSets(DomainDataSet dataSet)
            {
                m_dataSet = dataSet;
            }

            public bool Exists(int selectionSetID)
            {
                return m_dataSet.IsSelectionSet(selectionSetID);
            }

            public IField ModelingElementField(string fieldName)
            {
                return new ElementField(m_dataSet, fieldName);
            }
        }
    }

    /// <summary>
    /// A field of the data set, found by name. GetValues gives each id's double value; GetPoint
    /// the point the field holds.
    /// </summary>
    internal abstract class FieldBase : IEditField, IUnitizedField, IGeometryPointField
    {
        protected FieldBase(DomainDataSet dataSet)
        {
            DataSet = dataSet;
        }

        internal DomainDataSet DataSet { get; private set; }

        public UnitConversionManager.UnitIndex WorkingUnitIndex { private get; set; }

        public abstract object GetValue(int id);

        public IDictionary GetValues(HmIDCollection ids)
        {
            HmIDToDoubleHashtable values = new HmIDToDoubleHashtable(ids.Count);
            foreach (int id in ids)
            {
                values[id] = GetDoubleValue(id);
            }
            return values;
        }

        public double GetDoubleValue(int id)
        {
            object value = GetValue(id);
            return value == null ? double.NaN : Convert.ToDouble(value);
        }

        public GeometryPoint GetPoint(int id)
        {
            return (GeometryPoint)GetValue(id);
        }
    }

    internal sealed class ElementField : FieldBase
    {
        private readonly string m_fieldName;

        public ElementField(DomainDataSet dataSet, string fieldName)
            : base(dataSet)
        {
            m_fieldName = fieldName;
        }

        public override object GetValue(int id)
        {
            return DataSet.Value(id, m_fieldName);
        }
    }

    /// <summary>A column of a collection field; the id read is the row index.</summary>
    internal sealed class RowField : FieldBase
    {
        private readonly DataTable m_table;
        private readonly string m_columnName;

        public RowField(DomainDataSet dataSet, DataTable table, string columnName)
            : base(dataSet)
        {
            m_table = table;
            m_columnName = columnName;
        }

        public override object GetValue(int id)
        {
            object value = m_table.Columns.Contains(m_columnName) ? m_table.Rows[id][m_columnName] : null;
            return value == DBNull.Value ? null : value;
        }
    }

    /// <summary>The id a field holds, or 0 where the value is missing or names no element.</summary>
    public class ReferenceField : IField
    {
        private readonly FieldBase m_field;

        public ReferenceField(IEditField field)
        {
            m_field = (FieldBase)field;
        }

        public object GetValue(int id)
        {
            object value = m_field.GetValue(id);
            return value is int && m_field.DataSet.Exists((int)value) ? value : 0;
        }

        public IDictionary GetValues(HmIDCollection ids)
        {
            HmIDToObjectHashtable values = new HmIDToObjectHashtable(ids.Count);
            foreach (int id in ids)
            {
                values[id] = GetValue(id);
            }
            return values;
        }
    }

    /// <summary>The rows of a collection field.</summary>
    public class CollectionFieldListManagerBase : ICollectionFieldListManager
    {
        public const int NullFilterID = -1;

        private readonly DomainDataSet m_dataSet;
        private readonly DataTable m_table;

        internal CollectionFieldListManagerBase(DomainDataSet dataSet, DataTable table)
        {
            m_dataSet = dataSet;
            m_table = table;
        }

        public int Count
        {
            get { return m_table.Rows.Count; }
        }

        public IField Field(string fieldName)
        {
            return new RowField(m_dataSet, m_table, fieldName);
        }
    }

    public enum ComparisonOperator
    {
        IsEqualTo
    }

    public enum SortOrder
    {
        Ascending,
        Descending
    }

    /// <summary>Field conditions an id must meet, and the ids it must be among when given.</summary>
    public class FilterContextCollection
    {
        private readonly List<GenericPair<IField, object>> m_conditions = new List<GenericPair<IField, object>>();

        public HmIDCollection IdsToFilter { private get; set; }

        public void Add(IField field, ComparisonOperator comparisonOperator, object value)
        {
            m_conditions.Add(new GenericPair<IField, object>(field, value));
        }

        internal bool Accepts(int id)
        {
            if (IdsToFilter != null && !IdsToFilter.Contains(id))
            {
                return false;
            }
            foreach (GenericPair<IField, object> condition in m_conditions)
            {
                if (!object.Equals(condition.First.GetValue(id), condition.Second))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Sort fields in order of precedence, then the id. Missing values sort first; with smart
    /// labels, digit runs in strings compare as numbers, so P-2 comes before P-10.
    /// </summary>
    public class SortContextCollection
    {
        private readonly List<GenericPair<IField, SortOrder>> m_sorts = new List<GenericPair<IField, SortOrder>>();

        public bool UseSmartLabels { private get; set; }

        public void Add(IField field, SortOrder sortOrder)
        {
            m_sorts.Add(new GenericPair<IField, SortOrder>(field, sortOrder));
        }

        internal int Compare(int first, int second)
        {
            foreach (GenericPair<IField, SortOrder> sort in m_sorts)
            {
                int result = CompareValues(sort.First.GetValue(first), sort.First.GetValue(second));
                if (result != 0)
                {
                    return sort.Second == SortOrder.Ascending ? result : -result;
                }
            }
            return first.CompareTo(second);
        }

        private int CompareValues(object first, object second)
        {
            if (first == null || second == null)
            {
                return (first == null ? 0 : 1) - (second == null ? 0 : 1);
            }
            string firstText = first as string;
            string secondText = second as string;
            if (firstText != null && secondText != null)
            {
                return UseSmartLabels ? CompareSmart(firstText, secondText) : string.CompareOrdinal(firstText, secondText);
            }
            return Convert.ToDouble(first).CompareTo(Convert.ToDouble(second));
        }

        private static int CompareSmart(string first, string second)
        {
            int i = 0;
            int j = 0;
            while (i < first.Length && j < second.Length)
            {
                int result;
                if (char.IsDigit(first[i]) && char.IsDigit(second[j]))
                {
                    int firstStart = i;
                    int secondStart = j;
                    while (i < first.Length && char.IsDigit(first[i]))
                    {
                        i++;
                    }
                    while (j < second.Length && char.IsDigit(second[j]))
                    {
                        j++;
                    }
                    result = decimal.Parse(first.Substring(firstStart, i - firstStart)).CompareTo(decimal.Parse(second.Substring(secondStart, j - secondStart)));
                }
                else
                {
                    result = first[i++].CompareTo(second[j++]);
                }
                if (result != 0)
                {
                    return result;
                }
            }
            return (first.Length - i).CompareTo(second.Length - j);
        }
    }
}
