/*
 * Gives the plain segmentation base engine its gas-specific settings, without any outage handling.
 * It defines one element type as the pipe type and treats every other type as a node. It reads a
 * pipe's inner diameter from its pipe-type support element in a fixed unit, builds networks with a
 * gas builder, and names the result and geometry fields used for pipe lengths. It reports no check
 * valves and no critical valves, and it gives a fixed isolation valve type ID.
 */
using Syrofen.Network;
using Syrofen.Domain;
using Syrofen.NetworkBuilder;
using Syrofen.NetworkBuilder.Water;
using Syrofen.Support.Support;
using Syrofen.Support.Units;

namespace Syrofen.Calculations.Segmentation.Domain
{
	public class GasSegmentationNumericalEngine : SegmentationNumericalEngineBase
	{
        private const int GasPipeElementTypeID = 603;
        private const int GasPipeTypeSupportElementTypeID = 300;
        private const int DiameterUnitIndex = 63;

        private IUnitizedField m_fieldUnifiedLength;
        private IUnitizedField m_fieldScaledLength;

        public GasSegmentationNumericalEngine(IDomainDataSet domainDataSet, string numericalEngineTypeName)
            : base(domainDataSet, numericalEngineTypeName)
        { }

        protected override double GetPipeDiameter(int pipeID)
        {
            // The value read here is the ID of the pipe's type; the diameter itself comes from the
            // support element that this ID names.
            object diameterIDobj = DomainDataSet.DomainElementManager(GasPipeElementTypeID).DomainElementField("Physical_PipeTypeID", "Physical").GetValue(pipeID); 
            int diameterID = 0; //There should not be zero pipe diameter
            // A null or non-int value keeps diameterID at zero.
            if (diameterIDobj != null && diameterIDobj is int)
            {
                diameterID = (int)diameterIDobj;
            }

            // A non-positive ID gives NaN, so a pipe with no type gets no diameter and no
            // exception is thrown.
            if (diameterID > 0)
            {
                IUnitizedField diamUnitFld = (IUnitizedField)DomainDataSet.SupportElementManager(GasPipeTypeSupportElementTypeID).SupportElementField("GasPipeType_InnerDiameter");
                // The unit is fixed before GetDoubleValue, so the diameter comes back in that unit
                // index.
                diamUnitFld.WorkingUnitIndex = (Syrofen.Support.Units.UnitConversionManager.UnitIndex)DiameterUnitIndex;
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
			// Anything that is not the gas pipe type, valves included, is classed as a node.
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
			// The builder is cast back to the pressure base that NewNetworkBuilder returns, and
			// the group ID comes from the base engine.
			return ((PressureNetworkBuilderBase)networkBuilder).CreateSegmentationNetwork(GetCriticalityStudyGroupId(), criticalityStudyID, out networkInitializer);
		}

		protected override bool SupportsCriticalValves
		{
			get 
			{
				return (false);
			}
		}

		protected override IUnitizedField PipeUnifiedLengthField
		{
			get
			{ 
				if (m_fieldUnifiedLength == null)
				{
					// The field is resolved once and kept; if the "as" cast gives null, it is
					// looked up again on the next access.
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

		protected override int IsolationValveTypeId
		{
			get
			{
                // The fixed value handed to the base engine as the isolation valve type.
                return 71;
			}
		}
    }
}
