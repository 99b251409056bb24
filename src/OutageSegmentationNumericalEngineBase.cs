/*
 * Extends the segmentation engine so that each saved segment also carries outage data.
 * SaveSegmentResults first runs the base save. It then stores the segment's outage nodes and the
 * closable nodes and pumps that a subclass filters from them, and last it builds one array of pipe
 * records that covers both the outage partial pipes and the whole outage set pipes. Any exception
 * along the way is traced and turned into a false return. Results go through outage-specific
 * result-connection and binary-file types.
 */
using System;
using System.Collections;
using Syrofen.Network;
using Syrofen.Network.Segmentation;
using Syrofen.Domain;
using Syrofen.NetworkBuilder;
using Syrofen.NetworkBuilder.Water;
using Syrofen.Calculations.Segmentation.ResultsReader;
using Syrofen.Support.Library;
using Syrofen.Support.Storage;
using Syrofen.Support.Support;

namespace Syrofen.Calculations.Segmentation.Domain
{
	public abstract class OutageSegmentationNumericalEngineBase : SegmentationNumericalEngineBase
	{
		/// <summary>
		/// Only read and written through NumberIsolationSegments; nothing in this class changes it.
		/// </summary>
		private int m_numberIsolationSegments = 0;

		public OutageSegmentationNumericalEngineBase()
			: base()
		{ }

		public OutageSegmentationNumericalEngineBase(IDomainDataSet domainDataSet, string numericalEngineTypeName)
			: base(domainDataSet, numericalEngineTypeName)
		{ }

		public int NumberIsolationSegments
		{
			get { return m_numberIsolationSegments; }
			set { m_numberIsolationSegments = value; }
		}

		protected override IResultDataConnection NewResultDataConnection()
		{
			return new OutageSegmentationResultDataConnection(DomainDataSet, this);
		}

		protected override BinaryStorageFileBase NewBinaryStorageResultFile(string fileName)
		{
			return new OutageSegmentationBinaryStorageResultFile(fileName);
		}

		/// <summary>
		/// Returns false if the base save fails or any step throws; the record may then be only
		/// partly filled, and the exception is traced.
		/// </summary>
		protected override bool SaveSegmentResults(HmiNetworkSegment segment, out SegmentationSegmentRecord segmentRecord, ref double lengthOfCurrentSegment)
		{
			// Assigned before the try because an out parameter must be set on every return path,
			// the catch included; the base call then replaces it.
			segmentRecord = new SegmentationSegmentRecord();

			try
			{
				if (!base.SaveSegmentResults(segment, out segmentRecord, ref lengthOfCurrentSegment))
				{
					return (false);
				}
				// Outage records always get IsolationSegmentId zero once the base save has filled
				// the record.
				segmentRecord.IsolationSegmentId = 0;

				HmIDCollection outageSetNodesCollection = segment.OutageSetNodes;
				segmentRecord.OutageNodesInSegment = outageSetNodesCollection;
				segmentRecord.NumberOfOutageNodesInSegment = outageSetNodesCollection.Count;

				//
				// filter outage set nodes
				//
				HmIDCollection outageSetClosableNodes;
				HmIDCollection outageSetPumps;
				// The subclass does the classification; a null out collection would make the Count
				// reads below throw, and the catch would then return false.
				GetNodeTypeCollectionsInOutageSegment(outageSetNodesCollection, out outageSetClosableNodes, out outageSetPumps);

				segmentRecord.ClosableNodesInOutageSegment = outageSetClosableNodes;
				segmentRecord.NumberOfClosableNodesInOutageSegment = outageSetClosableNodes.Count;
				segmentRecord.PumpsInOutageSegment = outageSetPumps;
				segmentRecord.NumberOfPumpsInOutageSegment = outageSetPumps.Count;

				// This runs last, so if it throws, the node fields above are already filled while
				// the method returns false.
				SaveOutagePartialPipeResultsForSegment(segment, ref segmentRecord);
			}
			catch (Exception ex)
			{
				TraceLibrary.WriteLine(HmTraceLevel.Error, this, "SaveSegmentResults", ex.ToString());
				return (false);
			}

			return (true);
		}

		private void SaveOutagePartialPipeResultsForSegment(HmiNetworkSegment segment, ref SegmentationSegmentRecord segmentationSegmentRecord)
		{
			// Copied into an ArrayList so that the partial pipes can be read by index.
			ArrayList outagePartialPipes = new ArrayList(segment.OutagePartialPipes);
			int outagePartialPipesCount = outagePartialPipes.Count;
			int outageSetPipesCount = segment.OutageSetPipes.Count;

			//
			// build outage partial pipe record
			//
			SegmentationPartialPipeRecord outagePartialPipeRecord = null;
			HmiPartialPipe partialPipe = null;

			// Length/CheckValve variables
			double currentContributingPipeLength;
			bool currentPipeHasCheckValve;

			// Sized for both kinds. For example, 2 partial pipes and 3 outage set pipes give 5
			// slots, with partial pipes at 0 and 1 and whole pipes at 2 to 4.
			segmentationSegmentRecord.OutagePartialPipeRecords = new SegmentationPartialPipeRecord[outagePartialPipesCount + outageSetPipesCount];

			//
			// initialize collection of outage partial pipes
			//
			int arrayIndex = 0;
			// arrayIndex lives outside the loop, so afterwards it equals the partial count and the
			// second loop continues from that slot.
			for (arrayIndex = 0; arrayIndex < outagePartialPipesCount; arrayIndex++)
			{
				outagePartialPipeRecord = new SegmentationPartialPipeRecord();
				partialPipe = (HmiPartialPipe)outagePartialPipes[arrayIndex];
                outagePartialPipeRecord.PipeId = partialPipe.PipeId;
				outagePartialPipeRecord.StartNodeOrValveId = partialPipe.StartNodeOrValveId;
				outagePartialPipeRecord.StopNodeOrValveId = partialPipe.StopNodeOrValveId;
				outagePartialPipeRecord.IsPartial = true;
				// Length and check-valve status are worked out from the record's pipe ID and its
				// two end IDs, so these must be set first.
				GetPipeStatistics(outagePartialPipeRecord, out currentContributingPipeLength, out currentPipeHasCheckValve);
				outagePartialPipeRecord.ContributingPipeLength = currentContributingPipeLength;
                outagePartialPipeRecord.HasCheckValve = currentPipeHasCheckValve;
				segmentationSegmentRecord.OutagePartialPipeRecords[arrayIndex] = outagePartialPipeRecord;
			}

			//
			// initialize collection of outage set pipes
			//
			HmIDCollection.IHmIDCollectionEnumerator pipesEnumerator = segment.OutageSetPipes.GetEnumerator();
			while (pipesEnumerator.MoveNext())
			{
				outagePartialPipeRecord = new SegmentationPartialPipeRecord();
				outagePartialPipeRecord.PipeId = pipesEnumerator.Current;
				int startNodeID = 0;
				int stopNodeID = 0;
				// Whole pipes are not split, so their ends are the pipe's own start and stop
				// nodes.
				GetNodeIDsFromPipeID(pipesEnumerator.Current, out startNodeID, out stopNodeID);
				outagePartialPipeRecord.StartNodeOrValveId = startNodeID;
				outagePartialPipeRecord.StopNodeOrValveId = stopNodeID;
				outagePartialPipeRecord.IsPartial = false;
				GetPipeStatistics(outagePartialPipeRecord, out currentContributingPipeLength, out currentPipeHasCheckValve);
				outagePartialPipeRecord.ContributingPipeLength = currentContributingPipeLength;
                outagePartialPipeRecord.HasCheckValve = currentPipeHasCheckValve;
				// Post-increment writes the current slot and then moves on to the next one.
				segmentationSegmentRecord.OutagePartialPipeRecords[arrayIndex++] = outagePartialPipeRecord;
			}
			// Equals the partial pipe count plus the outage set pipe count, the size fixed above.
			segmentationSegmentRecord.NumberOfOutagePartialPipesInSegment = segmentationSegmentRecord.OutagePartialPipeRecords.Length;

			// The check-valve filter sees only the whole outage set pipes, not the partial pipes.
			HmIDCollection outagePipesWithCheckValRec = GetPipesWithCheckValvesCollectionInOutageSegment(segment.OutageSetPipes);				
			segmentationSegmentRecord.PipesWithCheckValvesInOutageSegment = outagePipesWithCheckValRec;
			segmentationSegmentRecord.NumberOfPipesWithCheckValvesInOutageSegment = outagePipesWithCheckValRec.Count;
		}

		/// <summary>
		/// Implementations must create both out collections, even empty ones, because
		/// SaveSegmentResults reads Count on each.
		/// </summary>
		protected abstract void GetNodeTypeCollectionsInOutageSegment(HmIDCollection outageSetNodesCollection, out HmIDCollection outageSetClosableNodes, out HmIDCollection outageSetPumps);

		protected abstract HmIDCollection GetPipesWithCheckValvesCollectionInOutageSegment(HmIDCollection outageSetPipesCollection);

		protected abstract string SegmentationNumericalEngineTypeName { get; }

		protected override bool FindOutageSet { get { return (true); } }
	}
}
