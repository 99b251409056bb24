/*
 * Serves segmentation and outage segmentation results to the domain dataset by field name. Each
 * broker asks the result data connection for the reader opened for the scenario. With no open
 * reader, single-value requests return double.NaN. With an open reader, a recognised field name is
 * answered from the reader and an unknown one throws IndexOutOfRangeException. Pipe collection
 * fields are built into a DataTable behind a collection field list manager;
 * InitializePipeDataTable picks the column names per call and stores them in instance fields that
 * the row-filling loops then read. The system broker answers three scenario-wide fields from the
 * same reader.
 */
using System;
using System.Collections;
using System.Data;
using Syrofen.Calculations.Segmentation.ResultsReader;
using Syrofen.Domain;
using Syrofen.Domain.ModelingObjects;
using Syrofen.Support.Support;

namespace Syrofen.Calculations.Segmentation.Domain
{
    /// <summary>
    /// Broker for per-segment records; the connection's NewResultRecordDataBroker creates it for
    /// both the ordinary and the outage segmentation record types, so one class handles both sets
    /// of field names.
    /// </summary>
    public class SegmentationSegmentRecordDataBroker : ResultRecordDataBrokerBase
    {
        #region collection column name constants

        /// <summary>
        /// Column names for the pipe table being filled. They start empty and
        /// InitializePipeDataTable overwrites them before each table is populated, so they describe
        /// the most recently initialised table.
        /// </summary>
        String m_PipeTable_pipeIDColumnName = String.Empty;
        String m_PipeTable_IDColumnName = String.Empty;
        String m_PipeTable_isPartialPipeColumnName = String.Empty;
        String m_PipeTable_startNodeIDColumnName = String.Empty;
        String m_PipeTable_stopNodeIDColumnName = String.Empty;
        String m_PipeTable_hasCheckValveColumnName = String.Empty;
        String m_PipeTable_pipeContributingLengthColumnName = String.Empty;

        #endregion

        #region constructors
        /// <param name="resultDataConnection"></param>
        /// <param name="resultBrokerName"></param>
        public SegmentationSegmentRecordDataBroker(IResultDataConnection resultDataConnection, string resultBrokerName)
            : base(resultDataConnection, resultBrokerName)
        {
        }
        #endregion

        #region accessor/mutator wrappers

        /// <summary>
        /// Downcasts the base connection; this works for a SegmentationResultDataConnection or a
        /// subclass such as the outage connection and throws InvalidCastException for any other
        /// connection.
        /// </summary>
        SegmentationResultDataConnection SegmentationResultDataConnection
        {
            get { return (SegmentationResultDataConnection)ResultDataConnection; }
        }
        #endregion
        /// <summary>
        /// Gets values for the given element ids that hold the support element type id.
        /// If the given elements don't hold the support element type, an exception is thrown.
        /// </summary>
        /// <param name="elementIDs"></param>
        /// <param name="scenarioID"></param>
        /// <returns></returns>
        /// <overloads>
        /// Gets the value for the specified field and element.
        /// </overloads>
        public override IDictionary GetValuesForElementIDs(
            HmIDCollection elementIDs,
            int scenarioID,
            String fieldTypeName,
            int timeStep)
        {
            // A null reader means the scenario was not opened through the connection, whose Open
            // registers a reader only when the result file exists; every field then falls through
            // to the per-id path.
            SegmentationResultReader resultReader =
                SegmentationResultDataConnection.GetSegmentationOutputReader(scenarioID);

            IResultFieldType ResultFieldType = null;

            if (resultReader != null)
            {
                // Collection fields are answered by the reader in one call for all ids instead of
                // one GetValue call per element.
                switch (fieldTypeName)
                {
                    case "ClosableNodesCollection":
                        return resultReader.GetClosableNodesInSegment(elementIDs);
                
                    case "OutageCloseableNodesCollection":
                        return resultReader.GetClosableNodesInOutageSegment(elementIDs);

                    case "IsolationValvesCollection":
                        return resultReader.GetIsolationValvesInSegment(elementIDs);

                    case "OutageIsolatingValvesCollection":
                        return resultReader.GetIsolationValvesInSegment(elementIDs);

                    case "OutageNodesCollection":
                        return resultReader.GetOutageNodesInSegment(elementIDs);

                    case "NodesCollection":
                        return resultReader.GetNodesInSegment(elementIDs);

                    case "PipesCollection":
                        // The result field type for the pipe table is resolved from this broker's
                        // record type, so the same code serves both record types as long as each
                        // defines the requested field.
                        ResultFieldType =
                          (IResultFieldType)SegmentationResultDataConnection.DomainDataSet.DomainDataSetType().ResultRecordType(this.ResultRecordTypeName).FieldType("PipesCollection");
                        // false selects the ordinary segment column names; the dictionary returned
                        // by this overload holds a single entry under key 0.
                        return NewPipesCollectionInSegment(scenarioID, elementIDs, ResultFieldType, false);
                                       
                    case "OutagePipesCollection":
                        ResultFieldType =
                          (IResultFieldType)SegmentationResultDataConnection.DomainDataSet.DomainDataSetType().ResultRecordType(this.ResultRecordTypeName).FieldType("OutagePipesCollection");
                        return NewPipesCollectionInSegment(scenarioID, elementIDs, ResultFieldType, true);

                    default:
                        break;
                }
            }
            // Reached for non-collection fields, and for every field when no reader is open; it
            // fills the map one id at a time through GetValue, so with no reader every entry is
            // NaN.
            return GetValuesForElementIDsImpl(elementIDs, scenarioID, fieldTypeName, timeStep);
        }

        /// <summary>
        /// Gets the value for the specified fieldTypeName and element.
        /// </summary>
        /// <param name="elementID">Element to retrieve field for.</param>
        /// <param name="scenarioID">Scenario to retrieve field for.</param>
        /// <param name="fieldTypeName">Field type to retrieve field for.</param>
        /// <returns>Calculation results.</returns>
        /// <overloads>
        /// Gets the value for the specified field and element.
        /// </overloads>
        public override Object GetValue(int elementID, int scenarioID, String fieldTypeName, int timeStep)
        {
            SegmentationResultReader resultReader = SegmentationResultDataConnection.GetSegmentationOutputReader(scenarioID);
            IResultFieldType ResultFieldType = null;

            if (resultReader != null)
            {
                switch (fieldTypeName)
                {
                    // Both the ordinary and the outage segment-id fields are answered without
                    // touching the reader.
                    case "PipesCollection_SegID":
                    case "OutagePipesCollection_OutageSegID":                       
                        return elementID; // the element id here is the segment id
                    
                    case "ClosableNodesCollection":
                       return resultReader.GetClosableNodesInSegment(elementID);

                    case "OutageCloseableNodesCollection":
                        return resultReader.GetClosableNodesInOutageSegment(elementID);

                    // Count fields call their own reader methods and do not build the collection
                    // in order to count it.
                    case "ClosableNodesCollectionCount":
                        return resultReader.GetNumberOfClosableNodesInSegment(elementID);

                    case "OutageSegmentationResults_OutageSegNumberOfControlValves":
                        return resultReader.GetNumberOfClosableNodesInOutageSegment(elementID);

                    // Ordinary and outage segments share the same colour lookup.
                    case "OutageSegmentationResults_OutageSegmentColorID":
                    case "SegmentationResults_SegmentColorID":
                        return resultReader.GetColorIdOfSegment(elementID);
                    
                    case "SegmentationResults_SegSegmentFluidVolume":
                        return resultReader.GetFluidVolumeOfSegment(elementID);

                    case "IsolationValvesCollection":
                        return resultReader.GetIsolationValvesInSegment(elementID);

                    case "OutageIsolatingValvesCollection":
                        return resultReader.GetIsolationValvesInSegment(elementID);
                
                    case "IsolationValvesCollectionCount":
                        return resultReader.GetNumberOfIsolationValvesInSegment(elementID);

                    case "OutageSegmentationResults_OutageSegNumberIsolatingValves":
                        return resultReader.GetNumberOfIsolationValvesInSegment(elementID);

                    // Length depends on the segment kind: outage segments use
                    // GetLengthOfOutageSegment and ordinary ones GetLengthOfSegment.
                    case "OutageSegmentationResults_OutageSegmentSegmentLength":
                        return resultReader.GetLengthOfOutageSegment(elementID);

                    case "SegmentationResults_SegSegmentLength":
                        return resultReader.GetLengthOfSegment(elementID);
                        
                    case "OutageNodesCollection":
                        return resultReader.GetOutageNodesInSegment(elementID);

                    case "NodesCollection":
                        return resultReader.GetNodesInSegment(elementID);

                    case "NodesCollectionCount":
                        return resultReader.GetNumberOfNodesInSegment(elementID);

                    // Two field names map to the same outage node count, in the same way the two
                    // outage pipe count names do below.
                    case "OutageSegmentationResults_OutageSegNumberOfNodes":
                    case "OutageNodesCollectionCount":
                        return resultReader.GetNumberOfOutageNodesInSegment(elementID);

                    case "PipesCollection":
                        ResultFieldType =
                          (IResultFieldType)SegmentationResultDataConnection.DomainDataSet.DomainDataSetType().ResultRecordType(this.ResultRecordTypeName).FieldType("PipesCollection");
                        // Returns an ICollectionFieldListManager whose table has one row per pipe
                        // record of this segment.
                        return NewPipesCollectionInSegment(scenarioID, elementID, ResultFieldType, false);
                   
                    case "OutagePipesCollection":
                        ResultFieldType =
                          (IResultFieldType)SegmentationResultDataConnection.DomainDataSet.DomainDataSetType().ResultRecordType(this.ResultRecordTypeName).FieldType("OutagePipesCollection");
                        return NewPipesCollectionInSegment(scenarioID, elementID, ResultFieldType, true);

                    case "PipesCollectionCount":
                        return resultReader.GetNumberOfPipesInSegment(elementID);

                    case "OutageSegmentationResults_OutageSegNumberOfPipes":
                    case "OutagePipesCollectionCount":
                        return resultReader.GetNumberOfOutagePipesInSegment(elementID);

                    case "OutageSegmentationResults_OutageSegNumberOfPumps":
                        return resultReader.GetNumberOfPumpsInOutageSegment(elementID);

                    case "OutageSegmentationResults_OutageSegNumberOfCheckValves":
                        return resultReader.GetNumberOfPipesWithCheckValvesInOutageSegment(elementID);

                    case "OutageSegmentationResults_OutageSegIsolationSegmentID":
                        return resultReader.GetIsolationSegmentId(elementID);

                    // With an open reader, an unknown field name throws IndexOutOfRangeException,
                    // and the exception also propagates out of GetValuesForElementIDsImpl.
                    default:
                        throw new IndexOutOfRangeException();
                }
            }
            // Without an open reader every field, collection or scalar, reads as NaN, so callers
            // get a double even for fields that otherwise return a collection.
            return double.NaN;
        }

        /// <summary>
        /// Gets the result of given time series field within the given scenario that belongs to the specified element.
        /// </summary>
        /// <param name="elementID">Element to retrieve field for.</param>
        /// <param name="scenarioID">Scenario to retrieve field for.</param>
        /// <param name="fieldTypeName">Field to retrieve field for.</param>
        /// <returns></returns>
        public override Array GetValuesOverTime(int elementID, int scenarioID, String fieldTypeName)
        {
            return null;
        }

        #region privates

        /// <summary>
        /// Per-id fallback for GetValuesForElementIDs. The map type follows the field's data type:
        /// double fields get an HmIDToDoubleHashtable and all others a plain Hashtable, each
        /// presized to the id count.
        /// </summary>
        IDictionary GetValuesForElementIDsImpl(HmIDCollection elementIDs,
            int scenarioID,
            String fieldTypeName,
            int timeStep)
        {
            IDictionary idToObjectMap;
            IFieldType fieldType = base.ResultDataConnection.DomainDataSet.DomainDataSetType().ResultRecordType(this.ResultRecordTypeName).FieldType(fieldTypeName);

            if (fieldType.FieldDataType() == FieldDataType.DoubleField)
            {
                idToObjectMap = new HmIDToDoubleHashtable(elementIDs.Count);
            }
            else
            {
                idToObjectMap = new Hashtable(elementIDs.Count);
            }

            for (int i = 0; i < elementIDs.Count; i++)
            {
                // Duplicate ids overwrite the same key, so the map can hold fewer entries than
                // elementIDs.Count; ids {4, 4, 9} give two entries.
                idToObjectMap[elementIDs[i]] = GetValue(elementIDs[i], scenarioID, fieldTypeName, timeStep);
            }
            return idToObjectMap;
        }

        /// <summary>
        /// Single-segment pipe table: one row per pipe record the reader returns for segmentID,
        /// with segmentID written into the id column of every row.
        /// </summary>
        private ICollectionFieldListManager NewPipesCollectionInSegment(
            int scenarioID,
            int segmentID,
            IResultFieldType fieldType,
            bool isOutagePipes)
        {

            SegmentationResultReader resultReader = SegmentationResultDataConnection.GetSegmentationOutputReader(scenarioID);
            ICollectionFieldListManager pipesCollectionFieldListManager = null;
            System.Data.DataTable pipeDataTable = null;

            // Must run before the loop, because it sets the column-name fields that the row
            // assignments index by and supplies, through its out parameters, the table and the
            // manager that is returned.
            InitializePipeDataTable(fieldType, isOutagePipes, out pipeDataTable, out pipesCollectionFieldListManager);

            // isOutagePipes selects the outage or the ordinary pipe list; a null or empty array
            // leaves the table without rows, and the manager is still returned.
            SegmentationPartialPipeRecord[] ppRecords = resultReader.GetPipeRecordsForSegment(segmentID, isOutagePipes);

            // BeginLoadData turns off notifications, index maintenance and constraints until
            // EndLoadData, so the rows are added in bulk and any constraint violation shows up at
            // EndLoadData.
            pipeDataTable.BeginLoadData();

            if (ppRecords != null && ppRecords.Length > 0)
            {
                for (int i = 0; i < ppRecords.Length; i++)
                {
                    System.Data.DataRow dataRow = pipeDataTable.NewRow();
                    SegmentationPartialPipeRecord ppRecord = ppRecords[i];
                    if (m_PipeTable_IDColumnName != null)
                    {
                        dataRow[pipeDataTable.Columns[m_PipeTable_IDColumnName]] = segmentID;
                    }
                    dataRow[pipeDataTable.Columns[m_PipeTable_pipeIDColumnName]] = ppRecord.PipeId;
                    // Each row copies one partial-pipe record field by field into the columns
                    // chosen by InitializePipeDataTable for the selected pipe kind.
                    dataRow[pipeDataTable.Columns[m_PipeTable_isPartialPipeColumnName]] = ppRecord.IsPartial;
                    dataRow[pipeDataTable.Columns[m_PipeTable_startNodeIDColumnName]] = ppRecord.StartNodeOrValveId;
                    dataRow[pipeDataTable.Columns[m_PipeTable_stopNodeIDColumnName]] = ppRecord.StopNodeOrValveId;
                    dataRow[pipeDataTable.Columns[m_PipeTable_hasCheckValveColumnName]] = ppRecord.HasCheckValve;
                    dataRow[pipeDataTable.Columns[m_PipeTable_pipeContributingLengthColumnName]] = ppRecord.ContributingPipeLength;

                    pipeDataTable.Rows.Add(dataRow);
                }
            }
            pipeDataTable.EndLoadData();

            return pipesCollectionFieldListManager;
        }

        /// <summary>
        /// Multi-segment form: rows for all requested segments go into one shared table, each row
        /// tagged with its own segment id. Example: segments {3, 7} with two and one pipe records
        /// give three rows, the first two carrying 3 and the third carrying 7.
        /// </summary>
        private IDictionary NewPipesCollectionInSegment(
            int scenarioID,
            HmIDCollection segmentIDs,
            IResultFieldType fieldType,
            bool isOutagePipes)
        {
            SegmentationResultReader resultReader = SegmentationResultDataConnection.GetSegmentationOutputReader(scenarioID);
            ICollectionFieldListManager pipesCollectionFieldListManager = null;
            System.Data.DataTable pipeDataTable = null;
            // Capacity 1 matches the single entry added after the loop.
            IDictionary segIdToPipesMap = new Hashtable(1);

            InitializePipeDataTable(fieldType, isOutagePipes, out pipeDataTable, out pipesCollectionFieldListManager);

            pipeDataTable.BeginLoadData();
            SegmentationPartialPipeRecord[] ppRecords;
            SegmentationPartialPipeRecord ppRecord;
            System.Data.DataRow dataRow;

            HmIDCollection.IHmIDCollectionEnumerator segmentIDEnum = segmentIDs.GetEnumerator();

            while (segmentIDEnum.MoveNext())
            {
                // A segment with no pipe records adds no rows, and the loop moves on to the next
                // id.
                ppRecords = resultReader.GetPipeRecordsForSegment(segmentIDEnum.Current, isOutagePipes);              
                if (ppRecords != null && ppRecords.Length > 0)
                {
                    for (int i = 0; i < ppRecords.Length; i++)
                    {
                        dataRow = pipeDataTable.NewRow();
                        ppRecord = ppRecords[i];
                        if (m_PipeTable_IDColumnName != null)
                        {
                            dataRow[pipeDataTable.Columns[m_PipeTable_IDColumnName]] = segmentIDEnum.Current;
                        }
                        dataRow[pipeDataTable.Columns[m_PipeTable_pipeIDColumnName]] = ppRecord.PipeId;
                        dataRow[pipeDataTable.Columns[m_PipeTable_isPartialPipeColumnName]] = ppRecord.IsPartial;
                        dataRow[pipeDataTable.Columns[m_PipeTable_startNodeIDColumnName]] = ppRecord.StartNodeOrValveId;
                        dataRow[pipeDataTable.Columns[m_PipeTable_stopNodeIDColumnName]] = ppRecord.StopNodeOrValveId;
                        dataRow[pipeDataTable.Columns[m_PipeTable_hasCheckValveColumnName]] = ppRecord.HasCheckValve;
                        dataRow[pipeDataTable.Columns[m_PipeTable_pipeContributingLengthColumnName]] = ppRecord.ContributingPipeLength;

                        pipeDataTable.Rows.Add(dataRow);
                    }
                }
            }
            pipeDataTable.EndLoadData();
            
            // the pipes collection fieldlist manager is per element id. Id here is used as key sets
            // because all elements have the same set of pipes. 
            segIdToPipesMap.Add(0, pipesCollectionFieldListManager);

            // Callers find the whole table under key 0 whichever segment ids were requested, and
            // an empty segmentIDs still yields that one entry with an empty table.
            return segIdToPipesMap;
        }

        /// <summary>
        /// Sets the instance column-name fields for the chosen pipe kind, then obtains an empty
        /// manager and table from the base class. Because the names live in instance fields, a
        /// later call for the other pipe kind replaces them for any row filling that follows.
        /// </summary>
        private void InitializePipeDataTable(IResultFieldType fieldType,
            bool isOutagePipes, 
            out System.Data.DataTable dataTable, 
            out ICollectionFieldListManager pipesCollectionFieldListManager)
        {
            if (!isOutagePipes)
            {
                m_PipeTable_pipeIDColumnName = "PipesCollection_SegPipeID";
                m_PipeTable_IDColumnName = "PipesCollection_SegID";
                m_PipeTable_isPartialPipeColumnName = "PipesCollection_IsPartialSegPipe";
                m_PipeTable_startNodeIDColumnName = "PipesCollection_SegPartialPipeStartNodeID";
                m_PipeTable_stopNodeIDColumnName = "PipesCollection_SegPartialPipeStopNodeID";
                m_PipeTable_hasCheckValveColumnName = "PipesCollection_SegPipeHasCheckValve";
                m_PipeTable_pipeContributingLengthColumnName = "PipesCollection_SegPipeLength";
            }
            else
            {
                m_PipeTable_pipeIDColumnName = "OutagePipesCollection_OutageSegPipeID";
                m_PipeTable_IDColumnName = "OutagePipesCollection_OutageSegID";
                m_PipeTable_isPartialPipeColumnName = "OutagePipesCollection_IsPartialOutageSegPipe";
                m_PipeTable_startNodeIDColumnName = "OutagePipesCollection_OutageSegPartialPipeStartNodeID";
                m_PipeTable_stopNodeIDColumnName = "OutagePipesCollection_OutageSegPartialPipeStopNodeID";
                m_PipeTable_hasCheckValveColumnName = "OutagePipesCollection_OutageSegPipeHasCheckValve";
                m_PipeTable_pipeContributingLengthColumnName = "OutagePipesCollection_OutageSegPipeLength";
            }
            
            pipesCollectionFieldListManager = base.NewEmptyCollectionFieldListManager(fieldType, CollectionFieldListManagerBase.NullFilterID, out dataTable);
        }
        #endregion
    }

    /// <summary>
    /// Broker for the scenario-level record type; its fields come from reader methods that take no
    /// element id.
    /// </summary>
    public class SegmentationSystemRecordDataBroker : ResultRecordDataBrokerBase
    {
        #region constructors

        /// <param name="resultDataConnection"></param>
        /// <param name="resultBrokerName"></param>
        public SegmentationSystemRecordDataBroker(IResultDataConnection resultDataConnection, string resultBrokerName)
            : base(resultDataConnection, resultBrokerName)
        {
        }
        #endregion

        #region accessor/mutator wrappers

        /// <summary>
        /// Same downcast as in the segment broker, with the same InvalidCastException for other
        /// connection types.
        /// </summary>
        SegmentationResultDataConnection SegmentationResultDataConnection
        {
            get { return (SegmentationResultDataConnection)ResultDataConnection; }
        }
        #endregion

        /// <summary>
        /// Gets the value for the specified fieldTypeName and element.
        /// </summary>
        /// <param name="elementID">Element to retrieve field for.</param>
        /// <param name="scenarioID">Scenario to retrieve field for.</param>
        /// <param name="fieldTypeName">Field type to retrieve field for.</param>
        /// <returns>Calculation results.</returns>
        /// <overloads>
        /// Gets the value for the specified field and element.
        /// </overloads>
        public override Object GetValue(int elementID, int scenarioID, String fieldTypeName, int timeStep)
        {
            // Same reader lookup as the segment broker: with no open reader the result is NaN, and
            // with an open reader an unknown name throws IndexOutOfRangeException.
            SegmentationResultReader resultReader = SegmentationResultDataConnection.GetSegmentationOutputReader(scenarioID);

            if (resultReader != null)
            {
                switch (fieldTypeName)
                {
                    case "HmiScenarioResultRecord_ConsiderValves":
                        return resultReader.GetConsiderValves();
                        
                    case "HmiScenarioResultRecord_SegMaxSegmentLength":
                        return resultReader.GetMaximumSegmentLength();
                                                
                    // The ordinary and the outage segment counts are both answered by
                    // GetNumberOfSegments.
                    case "SegSegmentsCollectionCount":
                    case "SegOutageSegmentsCollectionCount":    
                        return resultReader.GetNumberOfSegments();

                    default:
                        throw new IndexOutOfRangeException();
                }
            }
            return double.NaN;
        }

        /// <summary>
        /// Gets the result of given time series field within the given scenario that belongs to the specified element.
        /// </summary>
        /// <param name="elementID">Element to retrieve field for.</param>
        /// <param name="scenarioID">Scenario to retrieve field for.</param>
        /// <param name="fieldTypeName">Field to retrieve field for.</param>
        /// <returns></returns>
        public override Array GetValuesOverTime(int elementID, int scenarioID, String fieldTypeName)
        {
            return null;
        }
    }
}
