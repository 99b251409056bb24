// Stand-in for the host framework's network (Syrofen.Network): a plain graph whose edges are
// pipes and whose vertices are nodes, keyed by element id. Each edge keeps its start and stop
// vertex and, on the water/gas network, the isolation valves along it and a check-valve flag;
// each vertex keeps whether it can be closed and whether it is a source. The network builders
// fill it and the segmentation trace reads it.
using System.Collections.Generic;

namespace Syrofen.Network
{
    /// <summary>The topology: vertex ids and each edge's start and stop vertex.</summary>
    public class HmiNetwork
    {
        private readonly SortedSet<int> m_vertexIDs = new SortedSet<int>();
        private readonly SortedDictionary<int, int> m_startVertexIDs = new SortedDictionary<int, int>();
        private readonly SortedDictionary<int, int> m_stopVertexIDs = new SortedDictionary<int, int>();

        /// <summary>Vertex ids, ascending.</summary>
        internal IEnumerable<int> VertexIDs
        {
            get { return m_vertexIDs; }
        }

        /// <summary>Edge ids, ascending.</summary>
        internal IEnumerable<int> EdgeIDs
        {
            get { return m_startVertexIDs.Keys; }
        }

        internal void AddVertex(int vertexID)
        {
            m_vertexIDs.Add(vertexID);
        }

        internal void AddEdge(int edgeID, int startVertexID, int stopVertexID)
        {
            m_startVertexIDs[edgeID] = startVertexID;
            m_stopVertexIDs[edgeID] = stopVertexID;
        }

        internal bool ContainsVertex(int vertexID)
        {
            return m_vertexIDs.Contains(vertexID);
        }

        internal int StartVertexID(int edgeID)
        {
            return m_startVertexIDs[edgeID];
        }

        internal int StopVertexID(int edgeID)
        {
            return m_stopVertexIDs[edgeID];
        }
    }

    /// <summary>A pressure network: the topology plus the data of each edge and vertex.</summary>
    public class HmiIdahoNetwork : HmiNetwork
    {
        private readonly Dictionary<int, HmiIdahoEdgeData> m_edgeData = new Dictionary<int, HmiIdahoEdgeData>();
        private readonly Dictionary<int, HmiIdahoVertexData> m_vertexData = new Dictionary<int, HmiIdahoVertexData>();

        /// <summary>The edge's HmiIdahoEdgeData.</summary>
        public object GetEdgeData(int edgeID)
        {
            return m_edgeData[edgeID];
        }

        public void SetEdgeData(int edgeID, object edgeData)
        {
            m_edgeData[edgeID] = (HmiIdahoEdgeData)edgeData;
        }

        /// <summary>The vertex's HmiIdahoVertexData.</summary>
        public object GetVertexData(int vertexID)
        {
            return m_vertexData[vertexID];
        }

        public void SetVertexData(int vertexID, object vertexData)
        {
            m_vertexData[vertexID] = (HmiIdahoVertexData)vertexData;
        }
    }

    /// <summary>The isolation valves along a pipe (ordered from its start) and its check-valve flag.</summary>
    public class HmiIdahoEdgeData
    {
        private readonly List<int> m_valveIDs = new List<int>();
        private readonly List<double> m_valveDistances = new List<double>();

        public int NumberOfValves
        {
            get { return m_valveIDs.Count; }
        }

        /// <summary>Whether the valves divide the pipe into pieces.</summary>
        public bool IsDivisible { get; set; }

        /// <summary>Whether the pipe has a check valve.</summary>
        internal bool HasCheckValve { get; set; }

        public int GetValveId(int index)
        {
            return m_valveIDs[index];
        }

        public double GetValveDistance(int index)
        {
            return m_valveDistances[index];
        }

        public void ClearValveData()
        {
            m_valveIDs.Clear();
            m_valveDistances.Clear();
        }

        public void AddValveId(int valveID)
        {
            m_valveIDs.Add(valveID);
        }

        public void AddValveDistance(double distance)
        {
            m_valveDistances.Add(distance);
        }
    }

    public class HmiIdahoVertexData
    {
        /// <summary>Whether the node is a valve that can be shut.</summary>
        public bool IsClosable { get; set; }

        /// <summary>Whether the node feeds the network (a tank, a reservoir, a gas source).</summary>
        internal bool IsSource { get; set; }
    }

    /// <summary>Prepares a network for a calculation; the stand-in has nothing to prepare.</summary>
    public class NetworkInitializerBase
    {
    }
}
