// Stand-in for the host framework's network builders (Syrofen.NetworkBuilder and
// Syrofen.NetworkBuilder.Water): they read the active elements of a data set and build the
// network the segmentation trace walks. Each active pipe becomes an edge carrying the active
// isolation valves on it (ascending by distance from its start) and its check-valve flag; every
// other active element but the isolation valves becomes a vertex, marked closable (node valves) or
// source (tanks, reservoirs, gas sources). The water builder takes water pipes, the gas builder gas pipes.
using System;
using System.Collections.Generic;
using System.Linq;
using Syrofen.Domain;
using Syrofen.Network;
using Syrofen.NetworkBuilder.Water;
using Syrofen.Support.Support;

namespace Syrofen.NetworkBuilder
{
    public abstract class NetworkBuilderBase
    {
    }

    public class GasNetworkBuilder : PressureNetworkBuilderBase
    {
        /// <summary>Type id of the gas source node.</summary>
        public const int GasSourceNodeTypeId = 601;

        internal const int GasClosableNodeTypeId = 602;
        internal const int GasPipeTypeId = 603;

        public GasNetworkBuilder(IDomainDataSet domainDataSet)
            : base(domainDataSet)
        {
        }

        internal override int PipeTypeId
        {
            get { return GasPipeTypeId; }
        }

        internal override bool IsClosableType(int typeId)
        {
            return typeId == GasClosableNodeTypeId;
        }

        internal override bool IsSourceType(int typeId)
        {
            return typeId == GasSourceNodeTypeId;
        }
    }
}

namespace Syrofen.NetworkBuilder.Water
{
    /// <summary>Builds a pressure network; the derived builders say which types play which part.</summary>
    public abstract class PressureNetworkBuilderBase : NetworkBuilderBase
    {
        private const int IsolationValveTypeId = 71;

        private readonly DomainDataSet m_dataSet;

        protected PressureNetworkBuilderBase(IDomainDataSet domainDataSet)
        {
            m_dataSet = (DomainDataSet)domainDataSet;
        }

        /// <summary>Type id of the pipes that become edges.</summary>
        internal abstract int PipeTypeId { get; }

        internal abstract bool IsClosableType(int typeId);

        internal abstract bool IsSourceType(int typeId);

        internal virtual bool HasCheckValve(int pipeId)
        {
            return false;
        }

        internal object Value(int id, string fieldName)
        {
            return m_dataSet.Value(id, fieldName);
        }

        /// <summary>Builds the network (always an HmiIdahoNetwork); the two ids are not needed.</summary>
        public HmiNetwork CreateSegmentationNetwork(int criticalityStudyGroupID, int criticalityStudyID, out NetworkInitializerBase networkInitializer)
        {
            networkInitializer = new NetworkInitializerBase();
            HmiIdahoNetwork network = new HmiIdahoNetwork();
            List<int> pipeIDs = new List<int>();
            Dictionary<int, List<int>> valveIDsByPipe = new Dictionary<int, List<int>>();
            foreach (int id in m_dataSet.DomainElementIDs())
            {
                if (!(Value(id, "HMIActiveTopologyIsActive") is true))
                {
                    continue;
                }
                int typeId = m_dataSet.DomainElementTypeID(id);
                if (typeId == PipeTypeId)
                {
                    pipeIDs.Add(id);
                }
                else if (typeId == IsolationValveTypeId)
                {
                    if (Value(id, "HMITopologyReferenceNodeLinkID") is int linkID)
                    {
                        if (!valveIDsByPipe.ContainsKey(linkID))
                        {
                            valveIDsByPipe[linkID] = new List<int>();
                        }
                        valveIDsByPipe[linkID].Add(id);
                    }
                }
                else if (typeId != (int)DomainElementType.IdahoPipe && typeId != GasNetworkBuilder.GasPipeTypeId)
                {
                    HmiIdahoVertexData vertexData = new HmiIdahoVertexData();
                    vertexData.IsClosable = IsClosableType(typeId);
                    vertexData.IsSource = IsSourceType(typeId);
                    network.AddVertex(id);
                    network.SetVertexData(id, vertexData);
                }
            }

            foreach (int pipeID in pipeIDs)
            {
                int startNodeID = (int)Value(pipeID, "HMITopologyStartNodeID");
                int stopNodeID = (int)Value(pipeID, "HMITopologyStopNodeID");
                if (!network.ContainsVertex(startNodeID) || !network.ContainsVertex(stopNodeID))
                {
                    continue;
                }
                HmiIdahoEdgeData edgeData = new HmiIdahoEdgeData();
                List<int> pipeValveIDs;
                if (valveIDsByPipe.TryGetValue(pipeID, out pipeValveIDs))
                {
                    foreach (int valveID in pipeValveIDs.OrderBy(id => ValveDistance(id, pipeID)))
                    {
                        edgeData.AddValveId(valveID);
                        edgeData.AddValveDistance(ValveDistance(valveID, pipeID));
                    }
                }
                edgeData.IsDivisible = edgeData.NumberOfValves > 0;
                edgeData.HasCheckValve = HasCheckValve(pipeID);
                network.AddEdge(pipeID, startNodeID, stopNodeID);
                network.SetEdgeData(pipeID, edgeData);
            }
            return network;
        }

        /// <summary>The valve's distance from the pipe's start, on the pipe's scaled length.</summary>
        private double ValveDistance(int valveID, int pipeID)
        {
            double distance = Convert.ToDouble(Value(valveID, "HMIGeometryReferenceNodeDistanceFromEndPoint"));
            if (Value(valveID, "HMIGeometryReferenceNodeIsRefStartPoint") is true)
            {
                return distance;
            }
            return Convert.ToDouble(Value(pipeID, "HMIGeometryScaledLength")) - distance;
        }
    }

    public class IdahoNetworkBuilder : PressureNetworkBuilderBase
    {
        /// <summary>FCV, TCV, GPV, PRV and PSV.</summary>
        private static readonly int[] s_closableTypeIds = { 60, 61, 62, 64, 65 };

        public IdahoNetworkBuilder(IDomainDataSet domainDataSet)
            : base(domainDataSet)
        {
        }

        internal override int PipeTypeId
        {
            get { return (int)DomainElementType.IdahoPipe; }
        }

        internal override bool IsClosableType(int typeId)
        {
            return Array.IndexOf(s_closableTypeIds, typeId) >= 0;
        }

        internal override bool IsSourceType(int typeId)
        {
            return typeId == (int)DomainElementType.IdahoTank || typeId == (int)DomainElementType.IdahoReservoir;
        }

        internal override bool HasCheckValve(int pipeId)
        {
            return Value(pipeId, "Physical_HasCheckValve") is true;
        }
    }
}
