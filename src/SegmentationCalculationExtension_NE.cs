/*
 * Supplies the water-network details that two segmentation engine base classes leave abstract:
 * which element type counts as a pipe, how pipe diameter, check-valve flags and length fields are
 * read from the domain dataset, and which builder produces the segmentation network. The outage
 * engine and the plain engine carry the same overrides. Only the outage engine also sorts an
 * outage segment's elements into pipes with check valves, closable nodes and pumps, and names its
 * engine type. The diameter, unified-length and scaled-length field handles are fetched on first
 * use and then held per engine instance.
 */
using System;
using Syrofen.Domain;
using Syrofen.NetworkBuilder.Water;
using Syrofen.Network;
using Syrofen.Support.Support;

namespace Syrofen.Calculations.Segmentation.Domain
{
    public class WaterOutageSegmentationNumericalEngine : OutageSegmentationNumericalEngineBase
    {
        /// <summary>
        /// Cached field handles, filled on first access by the matching properties below and kept
        /// for the life of the engine.
        /// </summary>
        private IUnitizedField m_fieldDiameter;
        private IUnitizedField m_fieldUnifiedLength;
        private IUnitizedField m_fieldScaledLength;

        public WaterOutageSegmentationNumericalEngine(IDomainDataSet domainDataSet, 
            string numericalEngineTypeName)
            : base(domainDataSet, numericalEngineTypeName)
        {
        }

        protected override double GetPipeDiameter(int pipeID)
        {
            // Reads through the lazily resolved diameter field, so the first call does the field
            // lookup and later calls reuse it.
            return PipeDiameterField.GetDoubleValue(pipeID);
        }

        protected override bool HasCheckValve(int id)
        {
            // Looked up from the field manager on each call; for an outage segment this runs once
            // per pipe via GetPipesWithCheckValvesCollectionInOutageSegment.
            IField checkValveField =
                DomainDataSet.FieldManager.DomainElementField(
                    "Physical_HasCheckValve",
                    "Physical",
                    "IdahoPipe");
            // The unboxing cast needs the stored value to be a boxed bool; any other type raises
            // InvalidCastException and a null raises NullReferenceException.
            return (bool)checkValveField.GetValue(id);
        }

        protected override bool IsNode(int elementTypeID)
        {
            // Every element type other than the pipe type counts as a node, so tanks, pumps,
            // valves and any type not listed elsewhere all pass this test.
            return !IsPipe(elementTypeID);
        }

        protected override bool IsPipe(int elementTypeID)
        {
            return elementTypeID == (int)DomainElementType.IdahoPipe;
        }

        protected override PressureNetworkBuilderBase NewNetworkBuilder()
        {
            // The builder is returned as a PressureNetworkBuilderBase, which is the type
            // CreateSegmentationNetwork casts its argument back to.
            return new IdahoNetworkBuilder(DomainDataSet);
        }

        protected override Syrofen.Network.HmiNetwork CreateSegmentationNetwork(Syrofen.NetworkBuilder.NetworkBuilderBase networkBuilder, int criticalityStudyID, int studyType, out NetworkInitializerBase networkInitializer)
        {
            // The cast throws InvalidCastException for a builder that does not derive from
            // PressureNetworkBuilderBase; the group id comes from the base class, and the
            // initializer made by the builder is handed back through the out parameter.
            return ((PressureNetworkBuilderBase)networkBuilder).CreateSegmentationNetwork(GetCriticalityStudyGroupId(), criticalityStudyID, out networkInitializer);
        }

        protected override HmIDCollection GetPipesWithCheckValvesCollectionInOutageSegment(HmIDCollection outageSetPipesCollection)
        {
            // Keeps only the outage segment's pipes whose check-valve flag is true, in enumeration
            // order; for pipes {10, 11, 12} with only 11 flagged the result is {11}, and an empty
            // input gives an empty collection.
            HmIDCollection pipesWithCheckValvesCollection = new HmIDCollection();
            HmIDCollection.IHmIDCollectionEnumerator pipesEnumerator = outageSetPipesCollection.GetEnumerator();
            while (pipesEnumerator.MoveNext())
            {
                if (HasCheckValve(pipesEnumerator.Current))
                {
                    pipesWithCheckValvesCollection.Add(pipesEnumerator.Current);
                }
            }
            return pipesWithCheckValvesCollection;
        }

        protected override void GetNodeTypeCollectionsInOutageSegment(HmIDCollection outageSetNodesCollection, 
            out HmIDCollection outageSetClosableNodes, 
            out HmIDCollection outageSetPumps)
        {
            // Both outputs are created fresh on each call, so callers get empty collections when
            // no node matches. Example: nodes {tank 5, junction 6, pump 7, PRS 8} give closable
            // {5} and pumps {7, 8}, and junction 6 goes nowhere.
            outageSetClosableNodes = new HmIDCollection();
            outageSetPumps = new HmIDCollection();

            HmIDCollection.IHmIDCollectionEnumerator outageSetNodesEnum =
                outageSetNodesCollection.GetEnumerator();

            while (outageSetNodesEnum.MoveNext())
            {
                // Each id's element type is looked up in the domain dataset; junctions, tee splits
                // and any type not listed in a case are added to neither collection.
                switch ((DomainElementType)DomainDataSet.DomainElementTypeID(outageSetNodesEnum.Current))
                {
                    case DomainElementType.IdahoTank:                       
                    case DomainElementType.IdahoReservoir:
                    case DomainElementType.IdahoFireHydrant:
                    case DomainElementType.IdahoPRV:
                    case DomainElementType.IdahoPSV:
                    case DomainElementType.IdahoFCV:
                        outageSetClosableNodes.Add(outageSetNodesEnum.Current);
                        break;

                    // PRS elements are grouped with pumps, not with the closable valves.
                    case DomainElementType.IdahoPump:
                    case DomainElementType.IdahoPRS:
                        outageSetPumps.Add(outageSetNodesEnum.Current);
                        break;

                    case DomainElementType.IdahoJunction:
                    case DomainElementType.IdahoTeeSplit:
                        // junction nodes are ignored
                        break;

                    default:
                        break;
                } // switch
            } // while loop
        }

        /// <summary>
        /// Engine type name reported by the outage engine for its segmentation step.
        /// </summary>
        protected override String SegmentationNumericalEngineTypeName
        {
            get
            {
                return "SegmentationEngine";
            }
        }

        #region Private Accessors/Mutators Wrapper

        protected override IUnitizedField PipeUnifiedLengthField
        {
            get
            {
                if (m_fieldUnifiedLength == null)
                {
                    // Unified pipe length is a result field, taken from the EpaNetEngine
                    // pipe-length results record, not a physical input field; the as-cast gives
                    // null when the returned field is not unitized.
                    m_fieldUnifiedLength =
                        DomainDataSet.FieldManager.ResultField(
                            "IdahoPipeLengthResults_PipeUnifiedLength",
                            "EpaNetEngine",
                            "IdahoPipeLengthResults") as IUnitizedField;
                }
                return m_fieldUnifiedLength;
            }
        }

        protected override int PipeElementTypeID
        {
            get
            {
                return (int)DomainElementType.IdahoPipe;
            }
        }

        protected override IUnitizedField ScaledLengthField
        {
            get 
            {   
                if (m_fieldScaledLength==null)
                {    
                    // Scaled length comes from the dataset geometry, not from the Physical
                    // attributes used for diameter and check valves.
                    m_fieldScaledLength =
                        DomainDataSet.FieldManager.DomainElementField(
                            "HMIGeometryScaledLength",
                            "HmiDataSetGeometry",
                            "IdahoPipe") as IUnitizedField;
                }
                return m_fieldScaledLength; 
            }
        }

        private IUnitizedField PipeDiameterField
        {
            get 
            {
                if (m_fieldDiameter == null)
                {
                    m_fieldDiameter =
                        DomainDataSet.FieldManager.DomainElementField(
                            "Physical_PipeDiameter",
                            "Physical",
                            "IdahoPipe") as IUnitizedField;
                }
                return m_fieldDiameter;
            }
        }
        #endregion

    }

    /// <summary>
    /// Non-outage engine with the same pipe, diameter, check-valve, length and builder overrides as
    /// the outage engine above, each resolving to the same fields and element type.
    /// </summary>
    public class WaterSegmentationNumericalEngine : SegmentationNumericalEngineBase
    {
        private IUnitizedField m_fieldDiameter;
        private IUnitizedField m_fieldUnifiedLength;
        private IUnitizedField m_fieldScaledLength;

        public WaterSegmentationNumericalEngine(IDomainDataSet domainDataSet,
            string numericalEngineTypeName)
            : base(domainDataSet, numericalEngineTypeName)
        {
        }

        protected override double GetPipeDiameter(int pipeID)
        {
            return PipeDiameterField.GetDoubleValue(pipeID);
        }

        protected override bool HasCheckValve(int id)
        {
            IField checkValveField =
                DomainDataSet.FieldManager.DomainElementField(
                    "Physical_HasCheckValve",
                    "Physical",
                    "IdahoPipe");
            return (bool)checkValveField.GetValue(id);
        }

        protected override bool IsNode(int elementTypeID)
        {
            return !IsPipe(elementTypeID);
        }

        protected override bool IsPipe(int elementTypeID)
        {
            return elementTypeID == (int)DomainElementType.IdahoPipe;
        }

        protected override PressureNetworkBuilderBase NewNetworkBuilder()
        {
            return new IdahoNetworkBuilder(DomainDataSet);
        }

        protected override Syrofen.Network.HmiNetwork CreateSegmentationNetwork(Syrofen.NetworkBuilder.NetworkBuilderBase networkBuilder, int criticalityStudyID, int studyType, out NetworkInitializerBase networkInitializer)
        {
            // Same as the outage engine's override: delegates to the pressure builder with the
            // base class's criticality study group id.
            return ((PressureNetworkBuilderBase)networkBuilder).CreateSegmentationNetwork(GetCriticalityStudyGroupId(), criticalityStudyID, out networkInitializer);
        }

        #region Private Accessors/Mutators Wrapper

        protected override IUnitizedField PipeUnifiedLengthField
        {
            get
            {
                if (m_fieldUnifiedLength == null)
                {
                    m_fieldUnifiedLength =
                        DomainDataSet.FieldManager.ResultField(
                            "IdahoPipeLengthResults_PipeUnifiedLength",
                            "EpaNetEngine",
                            "IdahoPipeLengthResults") as IUnitizedField;
                }
                return m_fieldUnifiedLength;
            }
        }

        protected override IUnitizedField ScaledLengthField
        {
            get
            {
                if (m_fieldScaledLength == null)
                {
                    m_fieldScaledLength =
                        DomainDataSet.FieldManager.DomainElementField(
                            "HMIGeometryScaledLength",
                            "HmiDataSetGeometry",
                            "IdahoPipe") as IUnitizedField;
                }
                return m_fieldScaledLength;
            }
        }

        protected override int PipeElementTypeID
        {
            get
            {
                return (int)DomainElementType.IdahoPipe;
            }
        }

        private IUnitizedField PipeDiameterField
        {
            get
            {
                if (m_fieldDiameter == null)
                {
                    m_fieldDiameter =
                        DomainDataSet.FieldManager.DomainElementField(
                            "Physical_PipeDiameter",
                            "Physical",
                            "IdahoPipe") as IUnitizedField;
                }
                return m_fieldDiameter;
            }
        }
        #endregion
    }
}
