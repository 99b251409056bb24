/*
 * Builds small water and gas networks in memory, writes them as a JSON model file and runs a
 * segmentation engine on that file. Builder methods such as Node, Pipe, Valve, Group, StudyOf,
 * SelectionSet and Set each fill one of three collections, keyed by element id, and return the
 * model so calls can be chained. Run writes the file to a fresh folder, builds the engine through
 * the given factory, sets the study, runs it and opens the result connection for the study the
 * engine ends up with. TestRun wraps the engine and its connection so tests can read system and
 * segment fields, id lists and formatted pipe rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using Syrofen.Calculations.Segmentation.Domain;
using Syrofen.Domain;
using Syrofen.Domain.ModelingObjects;
using Syrofen.Support.Support;

namespace Syrofen.Calculations.Segmentation.Tests
{
    /// <summary>
    /// A model file built in code and written to a new folder; Run makes the engine on it, runs it
    /// for scenario 1 and opens its result connection, as the host does.
    /// </summary>
    internal sealed class TestModel
    {
        /// <summary>
        /// Water and Gas both create this study, and Run uses it unless a test passes another.
        /// </summary>
        public const int Study = 200;

        /// <summary>
        /// Network elements keyed by id. The sorted order writes them to the file by ascending id.
        /// </summary>
        private readonly SortedDictionary<int, Dictionary<string, object>> m_elements = new SortedDictionary<int, Dictionary<string, object>>();
        /// <summary>
        /// Study groups, studies and the gas pipe type, kept apart from network elements as the
        /// file format requires.
        /// </summary>
        private readonly SortedDictionary<int, Dictionary<string, object>> m_supportElements = new SortedDictionary<int, Dictionary<string, object>>();
        private readonly List<object> m_selectionSets = new List<object>();

        /// <summary>
        /// Reservoir 1 - pipe 10 (valve 20 at 10) - junction 2 - pipe 11 (valves 21, 24, 22 at 50,
        /// 100, 150) - junction 3 - pipe 12 - PRV 4 - pipe 13 (check valve) - junction 5 - pipe 14
        /// (valve 23 at 50) - tank 6. Pipes are 100 long but pipe 11 (200), diameter 2. One study
        /// group 100 that considers valves, study 200 of type 0 for scenario 1.
        /// </summary>
        public static TestModel Water()
        {
            return new TestModel()
                .Node(1, 56, 0, 0).Node(2, 55, 100, 0).Node(3, 55, 300, 0).Node(4, 64, 300, 100).Node(5, 55, 300, 200).Node(6, 52, 400, 200)
                .Pipe(10, 1, 2, 100).Pipe(11, 2, 3, 200).Pipe(12, 3, 4, 100).Pipe(13, 4, 5, 100, checkValve: true).Pipe(14, 5, 6, 100)
                .Valve(20, 10, 10).Valve(21, 11, 50).Valve(24, 11, 100).Valve(22, 11, 150).Valve(23, 14, 50)
                .Group(100, true).StudyOf(Study, 0);
        }

        /// <summary>
        /// Gas source 1 - pipe 10 (valve 20 at 50) - junction 2 - pipe 11 - closable node 3 - pipe 12
        /// - junction 4, pipes 100 long of pipe type 301 (inner diameter 2).
        /// </summary>
        public static TestModel Gas()
        {
            TestModel model = new TestModel()
                .Node(1, 601, 0, 0).Node(2, 600, 100, 0).Node(3, 602, 200, 0).Node(4, 600, 300, 0)
                .Pipe(10, 1, 2, 100, 603).Pipe(11, 2, 3, 100, 603).Pipe(12, 3, 4, 100, 603)
                .Valve(20, 10, 50).Group(100, true).StudyOf(Study, 0);
            // Pipe type 301 is the support element that every pipe's Physical_PipeTypeID points
            // to, with inner diameter 2.
            model.m_supportElements[301] = Fields(300, 301, "GasPipeType_InnerDiameter", 2.0);
            return model;
        }

        public TestModel Node(int id, int type, double x, double y)
        {
            // Position is stored as an anonymous object, which the serializer writes as
            // {"x":..,"y":..}.
            m_elements[id] = Fields(type, id, "HMIActiveTopologyIsActive", true, "HMIGeometry", new { x, y });
            return this;
        }

        public TestModel Pipe(int id, int start, int stop, double length, int type = 69, bool checkValve = false)
        {
            // The unified lengths and the scaled length all equal length, so the scale ratio stays
            // 1 unless a test sets HMIGeometryScaledLength itself. Every pipe points at pipe type
            // 301.
            m_elements[id] = Fields(type, id, "HMIActiveTopologyIsActive", true, "HMITopologyStartNodeID", start, "HMITopologyStopNodeID", stop,
                "IdahoPipeLengthResults_PipeUnifiedLength", length, "GasPipeResults_PipeUnifiedLength", length, "HMIGeometryScaledLength", length,
                "Physical_HasCheckValve", checkValve, "Physical_PipeDiameter", 2.0, "Physical_PipeTypeID", 301);
            return this;
        }

        public TestModel Valve(int id, int pipe, double distance)
        {
            // The distance is measured from the pipe's start node by default; setting
            // HMIGeometryReferenceNodeIsRefStartPoint to false measures it from the stop node.
            m_elements[id] = Fields(71, id, "HMIActiveTopologyIsActive", true, "HMITopologyReferenceNodeLinkID", pipe,
                "HMIGeometryReferenceNodeDistanceFromEndPoint", distance, "HMIGeometryReferenceNodeIsRefStartPoint", true);
            return this;
        }

        /// <summary>A study group with every valve type included; overrides are (element id, UseInIsolationTrace) pairs.</summary>
        public TestModel Group(int id, bool considerValves, params int[] overrides)
        {
            List<object> rows = new List<object>();
            // Overrides are read two at a time, so an odd count throws IndexOutOfRangeException on
            // overrides[i + 1].
            for (int i = 0; i < overrides.Length; i += 2)
            {
                rows.Add(new Dictionary<string, object> { { "ElementOverrideCollection_OverrideElementID", overrides[i] }, { "UseInIsolationTrace", overrides[i + 1] } });
            }
            // Reusing an id replaces the whole group, including any earlier overrides.
            m_supportElements[id] = Fields(64, id, "CriticalityStudyGroup_ConsiderValves", considerValves, "GpvCritStatus", 0, "TcvCritStatus", 0,
                "PrvCritStatus", 0, "PbvCritStatus", 0, "PsvCritStatus", 0, "FcvCritStatus", 0, "IsoCritStatus", 0, "ElementOverrideCollection", rows);
            return this;
        }

        public TestModel StudyOf(int id, int studyType, int scopeSelectionSet = 0, int scenario = 1)
        {
            // The scope type is 1 only when a selection set id is given. The set itself isn't
            // checked here, so a missing id is still written.
            m_supportElements[id] = Fields(65, id, "CriticalityStudy_StudyScenarioID", scenario, "CriticalityStudyType", studyType,
                "SegmentationScopeType", scopeSelectionSet == 0 ? 0 : 1, "NetworkSubsetType_SegmentationScopeSelectionSetID", scopeSelectionSet);
            return this;
        }

        public TestModel SelectionSet(int id, params int[] elementIDs)
        {
            // Selection sets go into a list, so adding the same id twice writes two entries.
            m_selectionSets.Add(new Dictionary<string, object> { { "id", id }, { "SelectionSetElementIDs", elementIDs } });
            return this;
        }

        /// <summary>Sets a field of an element or support element.</summary>
        public TestModel Set(int id, string field, object value)
        {
            (m_elements.ContainsKey(id) ? m_elements : m_supportElements)[id][field] = value;
            return this;
        }

        public string Write()
        {
            // A new GUID folder on every call means runs never share or overwrite a model file.
            string folder = Path.Combine(Path.GetTempPath(), "segmentation-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "model.json");
            // The JSON keys and the single scenario 1 form the file shape DomainDataSet reads.
            File.WriteAllText(path, JsonSerializer.Serialize(new Dictionary<string, object>
            {
                { "dataSetId", 1 }, { "scenarios", new[] { 1 } }, { "elements", m_elements.Values },
                { "supportElements", m_supportElements.Values }, { "selectionSets", m_selectionSets }
            }));
            return path;
        }

        /// <summary>Runs the engine the factory makes and opens its results; study 0 lets the engine find it.</summary>
        public TestRun Run(Func<IDomainDataSet, SegmentationNumericalEngineBase> newEngine, int study = Study, Action<SegmentationNumericalEngineBase> setUp = null)
        {
            string path = Write();
            SegmentationNumericalEngineBase engine = newEngine(new DomainDataSet(path));
            // The study is set before setUp and Run, so setUp sees it and can change it.
            engine.CriticalityStudyId = study;
            if (setUp != null)
            {
                setUp(engine);
            }
            // The run covers scenario 1, the only scenario the file lists.
            engine.Run(new ModelingElementCollection(1));
            TestRun run = new TestRun(path, engine);
            // The connection opens with the engine's study id read after the run, not the
            // requested one. With study 0 this is the study the engine found.
            run.Connection.Open(engine.CriticalityStudyId);
            return run;
        }

        private static Dictionary<string, object> Fields(int type, int id, params object[] namesAndValues)
        {
            // Every element starts with type, id and a label such as "E-10". Later pairs with the
            // same name overwrite earlier ones.
            Dictionary<string, object> fields = new Dictionary<string, object> { { "type", type }, { "id", id }, { "Label", "E-" + id } };
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                fields[(string)namesAndValues[i]] = namesAndValues[i + 1];
            }
            return fields;
        }
    }

    /// <summary>An engine that has run, its result connection and reads through its brokers.</summary>
    internal sealed class TestRun
    {
        public TestRun(string modelPath, SegmentationNumericalEngineBase engine)
        {
            ModelPath = modelPath;
            Engine = engine;
            // The cast assumes the engine exposes a SegmentationResultDataConnection; any other
            // type throws InvalidCastException.
            Connection = (SegmentationResultDataConnection)engine.ResultDataConnection;
        }

        public string ModelPath { get; private set; }

        public SegmentationNumericalEngineBase Engine { get; private set; }

        public SegmentationResultDataConnection Connection { get; private set; }

        public int Study
        {
            get { return Engine.CriticalityStudyId; }
        }

        public object System(string field)
        {
            // System-level results live in row 0 of the scenario record, keyed by the run's study.
            return Connection.ResultRecordDataBroker("HmiScenarioResultRecord").GetValue(0, Study, field, 0);
        }

        public object Segment(int segment, string field)
        {
            // Segment results use the segment number as the row key.
            return Connection.ResultRecordDataBroker("OutageSegmentationResults").GetValue(segment, Study, field, 0);
        }

        public int Count
        {
            // The unboxing cast expects an int. The count field reads as NaN while the connection
            // is closed, so Count works only after Open.
            get { return (int)System("SegSegmentsCollectionCount"); }
        }

        public int[] Ids(int segment, string field)
        {
            // The field must hold an HmIDCollection, such as a node or valve id list, or the cast
            // throws.
            return ((HmIDCollection)Segment(segment, field)).ToArray();
        }

        /// <summary>Pipe rows as "pipe start-stop length", marked partial and check valve.</summary>
        public string[] Pipes(int segment, bool outage = false)
        {
            string field = outage ? "OutagePipesCollection" : "PipesCollection";
            // Column prefixes are "PipesCollection_Seg" or "OutagePipesCollection_OutageSeg".
            string column = field + (outage ? "_OutageSeg" : "_Seg");
            ICollectionFieldListManager rows = (ICollectionFieldListManager)Segment(segment, field);
            // The partial flag column has a different shape: "PipesCollection_Seg" becomes
            // "PipesCollection_IsPartialSeg" plus "Pipe", giving
            // "PipesCollection_IsPartialSegPipe". A row then reads like "10 1-25 20 partial".
            return Enumerable.Range(0, rows.Count).Select(row => string.Format("{0} {1}-{2} {3}{4}{5}",
                rows.Field(column + "PipeID").GetValue(row), rows.Field(column + "PartialPipeStartNodeID").GetValue(row),
                rows.Field(column + "PartialPipeStopNodeID").GetValue(row), rows.Field(column + "PipeLength").GetValue(row),
                (bool)rows.Field(column.Replace("_", "_IsPartial") + "Pipe").GetValue(row) ? " partial" : string.Empty,
                (bool)rows.Field(column + "PipeHasCheckValve").GetValue(row) ? " check" : string.Empty)).ToArray();
        }
    }
}
