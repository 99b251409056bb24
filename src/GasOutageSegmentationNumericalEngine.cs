/*
 * Supplies the gas-specific pieces that the outage segmentation base engine calls for. These are
 * which element type counts as a pipe, how a pipe's inner diameter is read through its pipe type,
 * a gas network builder, and the fields that hold pipe lengths. When outage results are saved, it
 * picks a segment's closable nodes out of the outage nodes by element type. It reports no pumps,
 * no check valves and no critical valves. The two length fields are looked up on first access and
 * then kept in instance fields.
 */
using Syrofen.Network;
using Syrofen.Domain;
using Syrofen.NetworkBuilder;
using Syrofen.NetworkBuilder.Water;
using Syrofen.Support.Support;

namespace Syrofen.Calculations.Segmentation.Domain
{
	public class GasOutageSegmentationNumericalEngine : OutageSegmentationNumericalEngineBase
	{
        /// <summary>
        /// Only this element type ID counts as a pipe here; IsNode treats every other type as a
        /// node.
        /// </summary>
        private const int GasPipeElementTypeID = 603;
        private const int ClosableNodeElementTypeID = 602;
        private const int GasPipeTypeSupportElementTypeID = 300;
        private const int DiameterUnitIndex = 63;

        /// <summary>
        /// Null until PipeUnifiedLengthField first resolves it, then reused on later calls.
        /// </summary>
        private IUnitizedField m_fieldUnifiedLength;
        private IUnitizedField m_fieldScaledLength;

        public GasOutageSegmentationNumericalEngine(IDomainDataSet domainDataSet, string numericalEngineTypeName)
            : base(domainDataSet, numericalEngineTypeName)
        { }

        protected override double GetPipeDiameter(int pipeID)
        {
            // This reads the pipe's pipe-type reference, not a diameter; the diameter sits on the
            // support element with that ID.
            object diameterIDobj = DomainDataSet.DomainElementManager(GasPipeElementTypeID).DomainElementField("Physical_PipeTypeID", "Physical").GetValue(pipeID); 
            int diameterID = 0; //There should not be zero pipe diameter
            // A null or non-int value leaves diameterID at zero, which the check below treats as
            // having no pipe type.
            if (diameterIDobj != null && diameterIDobj is int)
            {
                diameterID = (int)diameterIDobj;
            }

            // Only a positive ID is looked up; zero or a negative ID gives NaN instead of an
            // exception.
            if (diameterID > 0)
            {
                IUnitizedField diamUnitFld = (IUnitizedField)DomainDataSet.SupportElementManager(GasPipeTypeSupportElementTypeID).SupportElementField("GasPipeType_InnerDiameter");
                // The working unit is set before the read, so the returned double is in that unit
                // index and not in whatever unit the field had before.
                diamUnitFld.WorkingUnitIndex = (Syrofen.Support.Units.UnitConversionManager.UnitIndex) DiameterUnitIndex;
                return diamUnitFld.GetDoubleValue(diameterID);
            }

            return double.NaN;
        }

        protected override bool HasCheckValve(int id)
        {
			return false;
        }

		protected override bool IsNode(int elementTypeID)
		{
			return !IsPipe(elementTypeID);
		}

		protected override bool IsPipe(int elementTypeID)
		{
			return elementTypeID == GasPipeElementTypeID;
		}

        protected override PressureNetworkBuilderBase NewNetworkBuilder()
		{
			return new GasNetworkBuilder(DomainDataSet);
		}

        protected override Syrofen.Network.HmiNetwork CreateSegmentationNetwork(NetworkBuilderBase networkBuilder, int criticalityStudyID, int studyType, out NetworkInitializerBase networkInitializer)
		{
			// The cast throws if the builder is not a pressure builder; NewNetworkBuilder supplies
			// a GasNetworkBuilder, which passes it.
			return ((PressureNetworkBuilderBase)networkBuilder).CreateSegmentationNetwork(GetCriticalityStudyGroupId(), criticalityStudyID, out networkInitializer);
		}

		protected override HmIDCollection GetPipesWithCheckValvesCollectionInOutageSegment(HmIDCollection outageSetPipesCollection)
		{
			// A new empty collection on every call, so the saved count of outage pipes with check
			// valves is zero.
			return (new HmIDCollection());
		}

		protected override void GetNodeTypeCollectionsInOutageSegment(HmIDCollection outageSetNodesCollection, out HmIDCollection outageSetClosableNodes, out HmIDCollection outageSetPumps)
		{
			outageSetClosableNodes = new HmIDCollection();
			// No pumps are ever added, so this collection is returned empty.
			outageSetPumps = new HmIDCollection();
			HmIDCollection.IHmIDCollectionEnumerator enumerator = outageSetNodesCollection.GetEnumerator();
			while (enumerator.MoveNext())
			{
				int nodeType = DomainDataSet.DomainElementTypeID(enumerator.Current);
				// For example, with outage nodes 10 and 11 where only 10 has
				// ClosableNodeElementTypeID, the closable collection ends up as {10}.
				if (nodeType == ClosableNodeElementTypeID)
				{
					outageSetClosableNodes.Add(enumerator.Current);
				}
			}
		}

		protected override bool SupportsCriticalValves
		{
			get 
			{
				return (false);
			}
		}

		protected override string SegmentationNumericalEngineTypeName
		{
			get 
			{
				return ("GasSegmentationEngine");
			}
		}

		protected override IUnitizedField PipeUnifiedLengthField
		{
			get
			{ 
				if (m_fieldUnifiedLength == null)
				{
					// The "as" cast yields null if the field is not unitized; the lookup then runs
					// again on the next access.
					m_fieldUnifiedLength = DomainDataSet.FieldManager.ResultField("GasPipeResults_PipeUnifiedLength", "GasHydraulicEngine", "GasPipeResults") as IUnitizedField;
				}
				return m_fieldUnifiedLength;
			}
		}

		protected override int PipeElementTypeID
		{
			get 
			{
				return (GasPipeElementTypeID);
			}
		}

		protected override IUnitizedField ScaledLengthField
		{
			get
			{ 
				if (m_fieldScaledLength == null)
				{
					m_fieldScaledLength = DomainDataSet.FieldManager.DomainElementField("HMIGeometryScaledLength", "HmiDataSetGeometry", "GasPipe") as IUnitizedField;
				}
				return m_fieldScaledLength;
			}
		}
	}
}
