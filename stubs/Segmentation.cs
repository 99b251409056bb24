// Stand-in for the host framework's segmentation trace (Syrofen.Network.Segmentation). It cuts
// each pipe into pieces at its isolation valves and walks the network: a segment is a group of
// pieces and nodes joined without passing a valve or a closable node. For a segment it can also
// find the outage set: what no source reaches once the segment is taken out. Without valves,
// each pipe is a segment of its own. The segments come back in an HmiSegmentList.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syrofen.Support.Library;
using Syrofen.Support.Support;

namespace Syrofen.Network.Segmentation
{
    /// <summary>The piece of a pipe between two of its end nodes or valves.</summary>
    public class HmiPartialPipe
    {
        public HmiPartialPipe(int pipeId, int startNodeOrValveId, int stopNodeOrValveId)
        {
            PipeId = pipeId;
            StartNodeOrValveId = startNodeOrValveId;
            StopNodeOrValveId = stopNodeOrValveId;
        }

        public int PipeId { get; private set; }

        public int StartNodeOrValveId { get; private set; }

        public int StopNodeOrValveId { get; private set; }
    }

    /// <summary>One segment and its outage set; partialPipes and outagePartialPipes hold HmiPartialPipe.</summary>
    public class HmiNetworkSegment
    {
        public HmIDCollection closableNodes = new HmIDCollection();
        public HmIDCollection closablePipes = new HmIDCollection();
        public HmIDCollection isolationValves = new HmIDCollection();
        public IList outagePartialPipes = new ArrayList();
        public HmIDCollection outageSetNodes = new HmIDCollection();
        public HmIDCollection outageSetPipes = new HmIDCollection();
        public IList partialPipes = new ArrayList();
        public HmIDCollection segmentNodes = new HmIDCollection();
        public HmIDCollection segmentPipes = new HmIDCollection();
        public short colorIndex;

        public HmIDCollection ClosableNodes
        {
            get { return closableNodes; }
        }

        public HmIDCollection ClosablePipes
        {
            get { return closablePipes; }
        }

        public HmIDCollection IsolationValves
        {
            get { return isolationValves; }
        }

        public IList OutagePartialPipes
        {
            get { return outagePartialPipes; }
        }

        public HmIDCollection OutageSetNodes
        {
            get { return outageSetNodes; }
        }

        public HmIDCollection OutageSetPipes
        {
            get { return outageSetPipes; }
        }

        public IList PartialPipes
        {
            get { return partialPipes; }
        }

        public HmIDCollection SegmentNodes
        {
            get { return segmentNodes; }
        }

        public HmIDCollection SegmentPipes
        {
            get { return segmentPipes; }
        }

        public short ColorIndex
        {
            get { return colorIndex; }
        }
    }

    public class HmiSegmentList
    {
        private readonly List<HmiNetworkSegment> m_segments;

        public HmiSegmentList(int capacity)
        {
            m_segments = new List<HmiNetworkSegment>(capacity);
        }

        public int Count
        {
            get { return m_segments.Count; }
        }

        public HmiNetworkSegment GetSegment(int index)
        {
            return m_segments[index];
        }

        public void AddSegment(HmiNetworkSegment segment)
        {
            m_segments.Add(segment);
        }
    }

    /// <summary>
    /// The segmentation trace over an HmiIdahoNetwork. Each method reads the edge and vertex data
    /// the network holds when it runs.
    /// </summary>
    public class HmiSegmentation
    {
        private const int ColorCount = 24;

        private readonly HmiIdahoNetwork m_network;

        public HmiSegmentation(HmiNetwork network)
        {
            m_network = (HmiIdahoNetwork)network;
        }

        public event EventHandler SegmentationStarted;

        public event EventHandler SegmentationFinished;

        public event EventHandler SegmentationCreateIdsProcess;

        public event EventHandler SegmentationOutageSetProcess;

        public event EventHandler SegmentationSegmentGraphProcess;

        public event EventHandler SegmentationSegmentProcess;

        /// <summary>Every segment the valves and closable nodes bound.</summary>
        public HmiSegmentList CreateAllSegmentsWithEvents(bool findOutageSet, bool b)
        {
            return TraceWithEvents(findOutageSet, region => true);
        }

        /// <summary>The segments that hold any of the pipes (whole or in part) or nodes, in trace order.</summary>
        public HmiSegmentList CreateSegmentsOfSelectedElementsWithEvents(int a, HmIDCollection pipes, HmIDCollection nodes, ArrayList list, bool b, bool findOutageSet, bool c)
        {
            HashSet<int> pipeIDs = new HashSet<int>(pipes);
            HashSet<int> nodeIDs = new HashSet<int>(nodes);
            return TraceWithEvents(findOutageSet, region => region.Pieces.Any(piece => pipeIDs.Contains(piece.EdgeID)) || region.Points.Overlaps(nodeIDs));
        }

        /// <summary>The segment holding the pipe's first piece.</summary>
        public HmiSegmentList CreateSegmentForOnePipe(int pipeID, bool findOutageSet)
        {
            return CreateSegmentForPipePointWithNextValveIndex(pipeID, 1, findOutageSet);
        }

        /// <summary>The segment holding piece nextValveIndex (1-based) of the pipe; a whole pipe has one piece.</summary>
        public HmiSegmentList CreateSegmentForPipePointWithNextValveIndex(int pipeID, int nextValveIndex, bool findOutageSet)
        {
            PieceGraph graph = new PieceGraph(m_network, true);
            Piece piece = graph.FindPiece(pipeID, nextValveIndex);
            List<Region> regions = new List<Region>();
            if (piece != null)
            {
                regions.Add(graph.SegmentAt(Array.Empty<int>(), new[] { piece }));
            }
            return MakeSegments(graph, regions, findOutageSet, false);
        }

        /// <summary>The segment holding the node; none when the node is closable or not in the network.</summary>
        public HmiSegmentList CreateSegmentForOneNode(int nodeID, bool findOutageSet)
        {
            PieceGraph graph = new PieceGraph(m_network, true);
            List<Region> regions = new List<Region>();
            if (graph.IsOpenVertex(nodeID))
            {
                regions.Add(graph.SegmentAt(new[] { nodeID }, Array.Empty<Piece>()));
            }
            return MakeSegments(graph, regions, findOutageSet, false);
        }

        /// <summary>Each pipe as a segment of its own, valves ignored.</summary>
        public HmiSegmentList CreateAllClosablePipeSegments(bool findOutageSet)
        {
            PieceGraph graph = new PieceGraph(m_network, false);
            return MakeSegments(graph, graph.Pieces.Select(piece => new Region(piece)).ToList(), findOutageSet, false);
        }

        /// <summary>Each of the given pipes that is in the network, ascending, as a segment of its own.</summary>
        public HmiSegmentList CreateSelectedClosablePipeSegments(HmIDCollection pipes, bool findOutageSet)
        {
            PieceGraph graph = new PieceGraph(m_network, false);
            List<Region> regions = graph.Pieces.Where(piece => pipes.Contains(piece.EdgeID)).Select(piece => new Region(piece)).ToList();
            return MakeSegments(graph, regions, findOutageSet, false);
        }

        private HmiSegmentList TraceWithEvents(bool findOutageSet, Func<Region, bool> isWanted)
        {
            SegmentationStarted?.Invoke(this, EventArgs.Empty);
            HmiSegmentList segments = null;
            if (!IsCancelled(SegmentationCreateIdsProcess, 0))
            {
                PieceGraph graph = new PieceGraph(m_network, true);
                if (!IsCancelled(SegmentationSegmentGraphProcess, 100))
                {
                    List<Region> regions = FindAllSegments(graph);
                    if (regions != null)
                    {
                        segments = MakeSegments(graph, regions.Where(isWanted).ToList(), findOutageSet, true);
                    }
                }
            }
            SegmentationFinished?.Invoke(this, EventArgs.Empty);
            return segments ?? new HmiSegmentList(0);
        }

        /// <summary>
        /// The valve-trace segments in trace order: each piece (ascending pipe id, pieces from the
        /// start) and then each lone open vertex not yet in a segment starts the next one. Null when
        /// a progress handler cancels.
        /// </summary>
        private List<Region> FindAllSegments(PieceGraph graph)
        {
            List<Region> regions = new List<Region>();
            HashSet<Piece> donePieces = new HashSet<Piece>();
            HashSet<int> doneVertices = new HashSet<int>();
            for (int i = 0; i < graph.Pieces.Count; i++)
            {
                if (donePieces.Contains(graph.Pieces[i]))
                {
                    continue;
                }
                Region region = graph.SegmentAt(Array.Empty<int>(), new[] { graph.Pieces[i] });
                regions.Add(region);
                donePieces.UnionWith(region.Pieces);
                doneVertices.UnionWith(region.Points);
                if (IsCancelled(SegmentationSegmentProcess, MathLibrary.ComputePercentage(i + 1, graph.Pieces.Count)))
                {
                    return null;
                }
            }
            foreach (int vertexID in graph.VertexIDs)
            {
                if (graph.IsOpenVertex(vertexID) && !doneVertices.Contains(vertexID))
                {
                    regions.Add(graph.SegmentAt(new[] { vertexID }, Array.Empty<Piece>()));
                    if (IsCancelled(SegmentationSegmentProcess, 100))
                    {
                        return null;
                    }
                }
            }
            return regions;
        }

        /// <summary>The segments of the regions, coloured by position. Null when a progress handler cancels.</summary>
        private HmiSegmentList MakeSegments(PieceGraph graph, List<Region> regions, bool findOutageSet, bool raiseEvents)
        {
            HmiSegmentList segments = new HmiSegmentList(regions.Count);
            for (int i = 0; i < regions.Count; i++)
            {
                HmiNetworkSegment segment = MakeSegment(graph, regions[i], findOutageSet);
                segment.colorIndex = (short)(i % ColorCount);
                segments.AddSegment(segment);
                if (raiseEvents && findOutageSet && IsCancelled(SegmentationOutageSetProcess, MathLibrary.ComputePercentage(i + 1, regions.Count)))
                {
                    return null;
                }
            }
            return segments;
        }

        private static HmiNetworkSegment MakeSegment(PieceGraph graph, Region region, bool findOutageSet)
        {
            HmiNetworkSegment segment = new HmiNetworkSegment();
            SortedSet<int> valveIDs = new SortedSet<int>();
            SortedSet<int> closableVertexIDs = new SortedSet<int>();
            SortedSet<int> checkValvePipeIDs = new SortedSet<int>();
            foreach (Piece piece in region.Pieces.OrderBy(piece => piece.Order))
            {
                AddPiece(piece, segment.segmentPipes, segment.partialPipes);
                if (piece.HasCheckValve)
                {
                    checkValvePipeIDs.Add(piece.EdgeID);
                }
                foreach (int endID in new[] { piece.StartID, piece.StopID })
                {
                    if (!graph.IsVertex(endID))
                    {
                        valveIDs.Add(endID);
                    }
                    else if (graph.IsClosable(endID))
                    {
                        closableVertexIDs.Add(endID);
                    }
                }
            }
            AddAll(region.Points.OrderBy(id => id), segment.segmentNodes);
            AddAll(valveIDs, segment.isolationValves);
            AddAll(closableVertexIDs, segment.closableNodes);
            AddAll(checkValvePipeIDs, segment.closablePipes);

            if (findOutageSet)
            {
                // Take the segment out: its vertices and pieces go, its valves and closable vertices
                // are shut. What the sources still reach keeps supply; the rest is the outage set.
                HashSet<int> shutIDs = new HashSet<int>(region.Points);
                shutIDs.UnionWith(valveIDs);
                shutIDs.UnionWith(closableVertexIDs);
                Region supplied = graph.Walk(graph.SourceIDs, Array.Empty<Piece>(), id => !shutIDs.Contains(id), region.Pieces);
                AddAll(graph.VertexIDs.Where(id => !supplied.Points.Contains(id) && !closableVertexIDs.Contains(id)), segment.outageSetNodes);
                foreach (Piece piece in graph.Pieces.Where(piece => !supplied.Pieces.Contains(piece)))
                {
                    AddPiece(piece, segment.outageSetPipes, segment.outagePartialPipes);
                }
            }
            return segment;
        }

        /// <summary>Adds a whole pipe to the pipe ids, a piece of a divided pipe to the partial pipes.</summary>
        private static void AddPiece(Piece piece, HmIDCollection pipeIDs, IList partialPipes)
        {
            if (piece.IsWholeEdge)
            {
                pipeIDs.Add(piece.EdgeID);
            }
            else
            {
                partialPipes.Add(new HmiPartialPipe(piece.EdgeID, piece.StartID, piece.StopID));
            }
        }

        private static void AddAll(IEnumerable<int> ids, HmIDCollection target)
        {
            foreach (int id in ids)
            {
                target.Add(id);
            }
        }

        /// <summary>Raises a progress event; true when a handler asked to cancel.</summary>
        private bool IsCancelled(EventHandler handler, int percentProgress)
        {
            PercentProgressCancelEventArgs args = new PercentProgressCancelEventArgs(percentProgress);
            handler?.Invoke(this, args);
            return args.Cancel;
        }

        /// <summary>A stretch of a pipe between two of its end vertices or valves.</summary>
        private sealed class Piece
        {
            public Piece(int order, int edgeID, int startID, int stopID, bool isWholeEdge, bool hasCheckValve)
            {
                Order = order;
                EdgeID = edgeID;
                StartID = startID;
                StopID = stopID;
                IsWholeEdge = isWholeEdge;
                HasCheckValve = hasCheckValve;
            }

            /// <summary>Position in the trace order.</summary>
            public int Order { get; private set; }

            public int EdgeID { get; private set; }

            public int StartID { get; private set; }

            public int StopID { get; private set; }

            public bool IsWholeEdge { get; private set; }

            public bool HasCheckValve { get; private set; }
        }

        /// <summary>Pieces and points (vertex or valve ids) reached together.</summary>
        private sealed class Region
        {
            public Region()
            {
                Points = new HashSet<int>();
                Pieces = new HashSet<Piece>();
            }

            public Region(Piece piece)
                : this()
            {
                Pieces.Add(piece);
            }

            public HashSet<int> Points { get; private set; }

            public HashSet<Piece> Pieces { get; private set; }
        }

        /// <summary>The network cut into pieces, as its edge and vertex data say now.</summary>
        private sealed class PieceGraph
        {
            private readonly HmiIdahoNetwork m_network;
            private readonly HashSet<int> m_closableIDs = new HashSet<int>();
            private readonly Dictionary<int, List<Piece>> m_piecesAtPoint = new Dictionary<int, List<Piece>>();
            private readonly Dictionary<int, List<Piece>> m_piecesOfEdge = new Dictionary<int, List<Piece>>();

            /// <summary>Cuts each divisible edge at its valves when useValves is true, else keeps every edge whole.</summary>
            public PieceGraph(HmiIdahoNetwork network, bool useValves)
            {
                m_network = network;
                Pieces = new List<Piece>();
                SourceIDs = new List<int>();
                foreach (int vertexID in network.VertexIDs)
                {
                    HmiIdahoVertexData data = (HmiIdahoVertexData)network.GetVertexData(vertexID);
                    if (data.IsClosable)
                    {
                        m_closableIDs.Add(vertexID);
                    }
                    if (data.IsSource)
                    {
                        SourceIDs.Add(vertexID);
                    }
                }
                foreach (int edgeID in network.EdgeIDs)
                {
                    HmiIdahoEdgeData data = (HmiIdahoEdgeData)network.GetEdgeData(edgeID);
                    int valveCount = useValves && data.IsDivisible ? data.NumberOfValves : 0;
                    m_piecesOfEdge[edgeID] = new List<Piece>();
                    int startID = network.StartVertexID(edgeID);
                    for (int k = 1; k <= valveCount + 1; k++)
                    {
                        int stopID = k <= valveCount ? data.GetValveId(k - 1) : network.StopVertexID(edgeID);
                        Piece piece = new Piece(Pieces.Count, edgeID, startID, stopID, valveCount == 0, data.HasCheckValve);
                        Pieces.Add(piece);
                        m_piecesOfEdge[edgeID].Add(piece);
                        PiecesAt(startID).Add(piece);
                        PiecesAt(stopID).Add(piece);
                        startID = stopID;
                    }
                }
            }

            /// <summary>All pieces: ascending edge id, each edge's pieces from its start.</summary>
            public List<Piece> Pieces { get; private set; }

            public List<int> SourceIDs { get; private set; }

            public IEnumerable<int> VertexIDs
            {
                get { return m_network.VertexIDs; }
            }

            public bool IsVertex(int id)
            {
                return m_network.ContainsVertex(id);
            }

            public bool IsClosable(int vertexID)
            {
                return m_closableIDs.Contains(vertexID);
            }

            public bool IsOpenVertex(int id)
            {
                return IsVertex(id) && !IsClosable(id);
            }

            /// <summary>Piece k (1-based) of the edge; a whole edge's only piece for any k; null if none.</summary>
            public Piece FindPiece(int edgeID, int k)
            {
                List<Piece> pieces;
                if (!m_piecesOfEdge.TryGetValue(edgeID, out pieces))
                {
                    return null;
                }
                if (pieces.Count == 1)
                {
                    return pieces[0];
                }
                return k >= 1 && k <= pieces.Count ? pieces[k - 1] : null;
            }

            /// <summary>The valve-trace segment around the start vertices and pieces.</summary>
            public Region SegmentAt(IEnumerable<int> startVertexIDs, IEnumerable<Piece> startPieces)
            {
                return Walk(startVertexIDs, startPieces, IsOpenVertex, Array.Empty<Piece>());
            }

            /// <summary>
            /// Walks from the start points and pieces. A piece leads to the points at its ends; a
            /// point that isOpen lets through leads to every piece that meets there but the removed ones.
            /// </summary>
            public Region Walk(IEnumerable<int> startPointIDs, IEnumerable<Piece> startPieces, Func<int, bool> isOpen, ICollection<Piece> removed)
            {
                Region reached = new Region();
                Queue<Piece> queue = new Queue<Piece>();
                Action<Piece> enterPiece = piece =>
                {
                    if (!removed.Contains(piece) && reached.Pieces.Add(piece))
                    {
                        queue.Enqueue(piece);
                    }
                };
                Action<int> enterPoint = pointID =>
                {
                    if (isOpen(pointID) && reached.Points.Add(pointID))
                    {
                        PiecesAt(pointID).ForEach(enterPiece);
                    }
                };
                foreach (int pointID in startPointIDs)
                {
                    enterPoint(pointID);
                }
                foreach (Piece piece in startPieces)
                {
                    enterPiece(piece);
                }
                while (queue.Count > 0)
                {
                    Piece piece = queue.Dequeue();
                    enterPoint(piece.StartID);
                    enterPoint(piece.StopID);
                }
                return reached;
            }

            private List<Piece> PiecesAt(int pointID)
            {
                List<Piece> pieces;
                if (!m_piecesAtPoint.TryGetValue(pointID, out pieces))
                {
                    pieces = new List<Piece>();
                    m_piecesAtPoint[pointID] = pieces;
                }
                return pieces;
            }
        }
    }
}
