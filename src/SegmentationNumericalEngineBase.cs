/*
 * Runs a segmentation study on a pipe network and writes the resulting segments to a binary
 * results file, while subclasses supply the network, element types and pipe measurements. RunImpl
 * resolves the study, sets the output file name, lets LoadEngine open storage and fresh caches,
 * then either segments through an HmiSegmentation engine or runs a per-valve critical-valve pass.
 * Both paths end in SaveResults, which turns each segment into a record with lengths, fluid volume
 * and per-pipe entries and writes the system record once. Pipe lengths, partial lengths, volumes,
 * pipe ends and check-valve flags live in caches that these helpers share for one run.
 */
namespace Syrofen.Calculations.Segmentation.Domain
{
   using System;
   using System.Collections;
   using System.Collections.Generic;

   using Syrofen.Domain;
   using Syrofen.Domain.ModelingObjects;
   using Syrofen.NetworkBuilder;
   using Syrofen.NetworkBuilder.Water;
   using Syrofen.Network;
   using Syrofen.Network.Segmentation;
   using Syrofen.Support.Support;
   using Syrofen.Support.Storage;
   using Syrofen.Support.Library;
   
   using Syrofen.Calculations.Segmentation.ResultsReader;
   


   /// <summary>
   /// Derived engines provide the network builder, the network itself, pipe and node type tests,
   /// diameters, length fields and the check-valve lookup. Valve selection, scoping and result
   /// writing are done here. Most reads key on CriticalityStudyId and on the group id that
   /// GetCriticalityStudyGroupId derives from it.
   /// </summary>
   public abstract class SegmentationNumericalEngineBase : NumericalEngineBase
   {
      public SegmentationNumericalEngineBase(IDomainDataSet domainDataSet, string numericalEngineTypeName)
         : base(domainDataSet, numericalEngineTypeName)
      {
      }

      public SegmentationNumericalEngineBase()
         : base()
      {
      }

      /// <summary>
      /// Must be called before LoadEngine, because InitializeResultFile opens storage under
      /// m_OutputFileName. RunImpl keeps that order. Until this runs, the name is the empty string.
      /// </summary>
      private void InitializeEngineOutputFileName(string outputFileName)
      {
         m_OutputFileName = outputFileName;
      }

      /// <summary>
      /// Get the last system results
      /// </summary>
      /// <remarks>This is used as an optimization.</remarks>
      /// <returns>SegmentationSystemRecord</returns>
      public SegmentationSystemRecord GetSystemRecordLastWrittenToFile()
      {
         // Returns the record built by the latest SaveResults call, or null before any call.
         // SaveResults replaces this field before it saves any segment, so after a cancelled or
         // failed save the returned record was never written and may hold empty slots.
         return this.m_SystemRecord;
      }

      /// <summary>
      /// Gets or sets the criticality study id.
      /// </summary>
      /// <value>The criticality study id.</value>
      public int CriticalityStudyId
      {
         // Zero means no study was chosen. RunImpl then takes the first study whose scenario
         // matches the first scenario it is given. GetCriticalityStudyGroupId, the scope reads and
         // the output file name all key on this id.
         get
         {
            return this.m_CriticalityStudyId;
         }
         set
         {
            this.m_CriticalityStudyId = value;
         }
      }

      /// <summary>
      /// Read only on the study-type 2 path of CalculateSegmentListUsingValves, where it names the
      /// pipe whose point segment is built.
      /// </summary>
      public int OPSPipeID { get; set; }

      /// <summary>
      /// FindNextValveIndex(int) compares this with the stored distances of the isolation valves on
      /// OPSPipeID. The first valve farther than this value gives the next-valve position.
      /// </summary>
      public double OPSDistanceFromStart { get; set; }

      /// <summary>
      /// Builds a fresh system record, fills one segment record per segment through
      /// SaveSegmentResults, keeps the longest segment length and writes everything once. A null
      /// list counts as zero segments and still writes an empty record. A cancel or a failed
      /// segment stops the loop and no file is written, but the step-finished event is raised
      /// either way.
      /// </summary>
      protected bool SaveResults(HmiSegmentList segmentList, HmIDCollection criticalValveIDs)
      {
         bool success = true;
         int numberOfSegments = 0;

         if (segmentList != null)
         {
            numberOfSegments = segmentList.Count;
         }

         this.m_SystemRecord = new SegmentationSystemRecord();
         // Needs CriticalityStudyId to be set, because the group id is derived from the study's
         // type.
         this.SystemRecord.ConsiderValves = (bool)this.ConsiderValvesField.GetValue(this.GetCriticalityStudyGroupId());
         this.SystemRecord.SegmentationSegmentRecords = new SegmentationSegmentRecord[numberOfSegments];
         this.SystemRecord.NumberOfSegments = numberOfSegments;
         // This is 1 whenever at least one critical valve id was passed, and 0 otherwise. It is
         // not the study's own type field, so a critical-valve run that found no valves records 0.
         this.SystemRecord.CriticalStudyType = (criticalValveIDs != null && criticalValveIDs.Count > 0) ? 1 : 0;
         this.SystemRecord.CriticalValveIDs = criticalValveIDs;

         HmiNetworkSegment segment = null;
         double lengthOfCurrentSegment = 0.0;
         double lengthOfMaxSegment = 0.0;

         // One started/finished pair covers the whole save. The same stateArgs object is checked
         // at the top of each pass, so a cancel set by a progress listener ends the loop before
         // the next segment.
         CalculationStepProgressEventArgs stateArgs = new CalculationStepProgressEventArgs(0, Support.Support.TextManager.Current["hcsd.SavingResults"], false);
         this.OnCalculationStepStarted(stateArgs);

         for (int i = 0; i < numberOfSegments; ++i)
         {
            if (stateArgs.Cancel)
            {
               success = false;
               break;
            }

            segment = segmentList.GetSegment(i);
            // The record is written straight into its array slot through out, and the segment's
            // length comes back through the ref argument.
            if (SaveSegmentResults(segment, out this.SystemRecord.SegmentationSegmentRecords[i], ref lengthOfCurrentSegment) == false)
            {
               success = false;
               break;
            }

            // Example: segment lengths 120, 340 and 90 leave 340, which is stored as
            // MaximumSegmentLength after the loop.
            if (lengthOfMaxSegment < lengthOfCurrentSegment)
            {
               lengthOfMaxSegment = lengthOfCurrentSegment;
            }

            lengthOfCurrentSegment = 0.0;

            // Update Process to inform UI that this engine is still running.
            stateArgs.UpdateState(string.Empty, i * 100 / numberOfSegments);
            // The percentage uses integer division. With 4 segments the reported values are 0, 25,
            // 50 and 75, so this loop never reports 100.
            OnCalculationStepProgress(stateArgs);
         }

         // if found no error, write the file
         if (success)
         {
            this.SystemRecord.MaximumSegmentLength = lengthOfMaxSegment;
            // Kept in a field as well as registered, so it stays reachable after the write.
            this.m_SegmentationSystemRecordReaderWriter = new SegmentationSystemRecordReaderWriter(this.m_SystemRecord);

            // This closes the storage manager, so each LoadEngine call supports one successful
            // save.
            RegisterAndCloseResults(this.m_SegmentationSystemRecordReaderWriter);
         }

         OnCalculationStepFinished(stateArgs);

         return success;
      }

      /// <summary>
      /// RunImpl casts ResultDataConnection to SegmentationResultDataConnection to get the output
      /// file name. An override must therefore return that type or a subclass of it.
      /// </summary>
      protected override IResultDataConnection NewResultDataConnection()
      {
         return new SegmentationResultDataConnection(this.DomainDataSet, this);
      }


      /// <summary>
      /// InitializeStorage calls this on every LoadEngine, with the name set by
      /// InitializeEngineOutputFileName.
      /// </summary>
      protected virtual Syrofen.Support.Storage.BinaryStorageFileBase NewBinaryStorageResultFile(string fileName)
      {
         return new SegmentationBinaryStorageResultFile(fileName);
      }


      /// <summary>
      /// Only the first scenario is used, and an empty collection ends the run before any event is
      /// raised or any file is opened. The steps run in this order: resolve the study id, read the
      /// group and study flags, set the output name, open storage through LoadEngine, segment, then
      /// save.
      /// </summary>
      protected override void RunImpl(ModelingElementCollection scenarios)
      {
         if (scenarios.Count == 0)
         {
            return;
         }

         // Scans all studies for the first whose StudyScenarioID equals the first scenario's id.
         // If none matches, the id stays 0 and later reads use 0.
         if (this.CriticalityStudyId == 0)
         {
            Syrofen.Domain.ISupportElementManager manager = this.DomainDataSet.SupportElementManager("CriticalityStudy");
            IField field = manager.SupportElementField("CriticalityStudy_StudyScenarioID");
            HmIDCollection ids = manager.ElementIDs();
            for (int i = 0; i < ids.Count; ++i)
            {
               if (scenarios[0].Id == (int)field.GetValue(ids[i]))
               {
                  this.CriticalityStudyId = ids[i];
                  break;
               }
            }
         }

         // Reads the same CriticalityStudyGroup_ConsiderValves field that the ConsiderValvesField
         // property reads, here through the support element manager for type 64, for this study's
         // group.
         IField ConsiderValvesField = this.DomainDataSet.SupportElementManager(64).SupportElementField("CriticalityStudyGroup_ConsiderValves");
         bool considerValves = (bool)ConsiderValvesField.GetValue(GetCriticalityStudyGroupId());
         int CriticalStudyType = 0;
         // When a subclass turns SupportsCriticalValves off, the type stays 0 and the engine
         // branch below is always taken.
         if (SupportsCriticalValves)
         {
            IField criticalStudyTypeField = this.DomainDataSet.FieldManager.SupportElementField("CriticalityStudyType", 65);
            CriticalStudyType = (int)criticalStudyTypeField.GetValue(this.CriticalityStudyId);
         }

         // The output name depends on the study id, so it is set only after the id is resolved.
         // LoadEngine then opens the file and resets the caches. It always returns true and leaves
         // errorMessage empty.
         this.InitializeEngineOutputFileName(((SegmentationResultDataConnection)this.ResultDataConnection).OutputFileName(this.CriticalityStudyId));
         string errorMessage = string.Empty;
         this.LoadEngine(out errorMessage);
         
         
         HmIDCollection criticalValveIDs = null;
         HmiSegmentation engine = null;
         HmiSegmentList segmentList = null;
         try
         {
            this.OnCalculationStarted(EventArgs.Empty);

            // Types 0 and 2 run the engine over the built network, and any other value runs the
            // per-valve critical pass. Type 2 also steers CalculateSegmentListUsingValves to the
            // single-pipe point case.
            if (CriticalStudyType == 0 || CriticalStudyType == 2)
            {
               PressureNetworkBuilderBase networkBuilder = this.NewNetworkBuilder();
               NetworkInitializerBase networkInitializer;
               HmiNetwork network = CreateSegmentationNetwork(networkBuilder, this.CriticalityStudyId, CriticalStudyType, out networkInitializer);
               engine = new HmiSegmentation(network);
               // Hooked so the engine's progress and cancel requests flow through this engine's
               // step events. The finally block unhooks them.
               InitializeEngineEvents(engine);
               // Valve-based segmentation honours the study scope and the type-2 point case. The
               // closable-pipe variant only narrows the run to the scoped pipes.
               if (considerValves)
               {
                  segmentList = this.CalculateSegmentListUsingValves(engine, this.FindOutageSet);
               }
               else
               {
                  segmentList = this.CalculateSegmentListUsingClosablePipes(engine, this.FindOutageSet);
               }
            }
            else
            {
               PressureNetworkBuilderBase networkBuilder = this.NewNetworkBuilder();
               NetworkInitializerBase networkInitializer;
               HmiNetwork network = CreateSegmentationNetwork(networkBuilder, this.CriticalityStudyId, CriticalStudyType, out networkInitializer);
               // The network must be an HmiIdahoNetwork here, or the cast throws. No engine is
               // created on this path, so engine stays null and DisposeEngineEvents returns at
               // once.
               segmentList = this.CalculateCriticalValveSegmentsV3(this.FindOutageSet, (HmiIdahoNetwork)network, out criticalValveIDs);
            }
            // The success flag is ignored. RunImpl returns normally after a cancelled or failed
            // save, and no file is written in that case.
            SaveResults(segmentList, criticalValveIDs);
         }
         finally
         {
            // Runs even when segmentation throws, so listeners always see the calculation finish
            // and the handlers are detached.
            this.OnCalculationFinished(EventArgs.Empty);
            DisposeEngineEvents(engine);
         }
      }






      /// <summary>
      /// Builds one segment per critical valve. For each valve it alters the network in place, runs
      /// a new HmiSegmentation on it and then restores the change. Candidate valves come from
      /// GetValveIDs, sorted by SortIDs, then narrowed by the study scope and the override records.
      /// findOutages is not read; FindOutageSet is used instead. criticalValveIDs lists each valve
      /// that produced a segment, in the same order as the returned list.
      /// </summary>
      protected HmiSegmentList CalculateCriticalValveSegmentsV3(bool findOutages, HmiIdahoNetwork network, out HmIDCollection criticalValveIDs)
      {
         HmiSegmentList segmentList = new HmiSegmentList(0);

         HmIDCollection valveIDs, isoValveIDs;
         this.GetValveIDs(this.GetCriticalityStudyGroupId(), this.CriticalityStudyId, out valveIDs, out isoValveIDs);

         // Used only as the starting capacity of the collections below.
         int numValves = valveIDs.Count + isoValveIDs.Count;
         int position = 0;
         int curSegment = position;
         segmentList = new HmiSegmentList(numValves);
         criticalValveIDs = new HmIDCollection(numValves);

         // Maps every candidate valve id to its domain element type. The loop uses this to choose
         // between editing the isolation valve's edge and editing the valve's vertex.
         IDictionary<int, int> ElementTypeMap = DictionaryLibrary.NewDictionary<int, int>(numValves);
         valveIDs = this.SortIDs(valveIDs);
         isoValveIDs = this.SortIDs(isoValveIDs);
         foreach (int id in valveIDs)
         {
            ElementTypeMap[id] = this.DomainDataSet.DomainElementTypeID(id);
         }

         foreach (int id in isoValveIDs)
         {
            ElementTypeMap[id] = this.DomainDataSet.DomainElementTypeID(id);
         }

         // Order matters here. All non-isolation valves come first, then the isolation valves,
         // each group sorted by SortIDs, and the critical list follows this order.
         HmIDCollection idCombinedCol = new HmIDCollection(numValves);
         idCombinedCol.AddRange(valveIDs);
         idCombinedCol.AddRange(isoValveIDs);

         // ProcessSegmentationScope drops scoped-out ids from this map in step with idCombinedCol.
         IDictionary<int, int> ValveMap = DictionaryLibrary.NewDictionary<int, int>(idCombinedCol.Count);
         foreach (int id in idCombinedCol)
         {
            ValveMap[id] = id;
         }

         // The reference pipe ids and stored distances of all isolation valves are read in one
         // call each. A valve with no reference pipe maps to null.
         IField fieldPipeID = new ReferenceField(DomainDataSet.FieldManager.DomainElementField("HMITopologyReferenceNodeLinkID", "HMIDataSetTopology", "PressureIsolationValve") as IEditField);
         IField fieldDistance = DomainDataSet.FieldManager.DomainElementField("HMIGeometryReferenceNodeDistanceFromEndPoint", "HmiDataSetGeometry", "PressureIsolationValve");

         IHmIDToObjectDictionary refPipeIDs = (IHmIDToObjectDictionary)fieldPipeID.GetValues(isoValveIDs);
         IHmIDToDoubleDictionary distances = (IHmIDToDoubleDictionary)fieldDistance.GetValues(isoValveIDs);
         IDictionary<int, HmIDCollection> refNodeValveIDsMap = DictionaryLibrary.NewDictionary<int, HmIDCollection>(refPipeIDs.Values.Count);
         foreach (DictionaryEntry pair in refPipeIDs)
         {
            if (pair.Value == null)
            {
               continue;
            }
            if (!refNodeValveIDsMap.ContainsKey((int)pair.Value))
            {
               refNodeValveIDsMap.Add((int)pair.Value, new HmIDCollection());
            }
            refNodeValveIDsMap[(int)pair.Value].Add((int)pair.Key);
         }
         // Narrows idCombinedCol to the study scope and removes override-excluded ids before the
         // loop, so only the remaining valves are processed.
         this.ProcessSegmentationScope(ElementTypeMap, idCombinedCol, ValveMap, refPipeIDs);

         // Colors run 1 to 14, then 16 to 23, then wrap to 0. Color 15 is never assigned.
         short maxColorWeWantToUse = 23;
         short tempColor = 0;
         string progressText = Support.Support.TextManager.Current["ProcessingSegmentsProgress"];

         bool stop = false;
         foreach (int curValveID in idCombinedCol)
         {
            // The first progress event of each pass is raised before the network is touched, so a
            // cancel here leaves no edge or vertex altered.
            CalculationStepProgressEventArgs args = new CalculationStepProgressEventArgs( curSegment, progressText, stop );
            OnCalculationStepStarted( args );
            if (args.Cancel)
            {
               stop = true;
               OnCalculationStepFinished( EventArgs.Empty );
               break;
            }

            int typeID;
            if (ElementTypeMap.TryGetValue( curValveID, out typeID ))
            {
               HmiSegmentList segList = null;
               if (typeID == this.IsolationValveTypeId)
               {
                  // A null or zero reference pipe skips the valve. This continue also skips
                  // position++ and the second progress event.
                  int refPointNodeValveID = refPipeIDs[curValveID] == null ? 0 : (int)refPipeIDs[curValveID];
                  if (refPointNodeValveID == 0)
                  {
                     continue;
                  }

                  HmiIdahoEdgeData edge = network.GetEdgeData( refPointNodeValveID ) as HmiIdahoEdgeData;
                  // all keeps the edge's full valve list so it can be restored later. except holds
                  // every other valve with its distance.
                  List<GenericPair<int, double>> except = new List<GenericPair<int, double>>();
                  List<GenericPair<int, double>> all = new List<GenericPair<int, double>>();
                  for (int edgeloop = 0; edgeloop < edge.NumberOfValves; edgeloop++)
                  {
                     int currentValveID = edge.GetValveId( edgeloop );
                     double currentValveDistance = edge.GetValveDistance( edgeloop );

                     all.Add( new GenericPair<int, double>( currentValveID, currentValveDistance ) );
                     if (currentValveID != curValveID)
                     {
                        except.Add( new GenericPair<int, double>( currentValveID, currentValveDistance ) );
                     }
                  }
                  // The edge is rewritten without the current valve, so the engine built next sees
                  // the pipe as if this valve were absent.
                  edge.ClearValveData();
                  for (int exceptloop = 0; exceptloop < except.Count; exceptloop++)
                  {
                     edge.AddValveId( except[exceptloop].First );
                     edge.AddValveDistance( except[exceptloop].Second );
                  }

                  bool savedValue = edge.IsDivisible;
                  // The edge stays divisible only while other valves remain on it. With none left,
                  // the pipe is handled as a single piece.
                  edge.IsDivisible = edge.NumberOfValves > 0;
                  network.SetEdgeData( refPointNodeValveID, edge );
                  // A new engine is built for each valve on the altered network. Its events are
                  // not hooked, so only this method's own step events report progress.
                  HmiSegmentation engine2 = new HmiSegmentation( network );
                  if (except.Count > 0)
                  {
                     // The distance comes from the valve's own geometry field, which holds values
                     // only for ids in isoValveIDs. That is why this branch runs only for valves of
                     // type IsolationValveTypeId.
                     int nextValveIndex = this.FindNextValveIndex( edge, curValveID, distances[curValveID] );
                     if (nextValveIndex > -1)
                     {
                        segList = engine2.CreateSegmentForPipePointWithNextValveIndex( refPointNodeValveID, nextValveIndex, this.FindOutageSet );
                     }
                     else
                     {
                        segList = engine2.CreateSegmentForOnePipe( refPointNodeValveID, this.FindOutageSet );
                     }

                  }
                  else
                  {
                     segList = engine2.CreateSegmentForOnePipe( refPointNodeValveID, this.FindOutageSet );
                  }

                  // The full valve list and the saved divisibility are written back, so the next
                  // valve starts from the unaltered edge.
                  edge.ClearValveData();
                  for (int allLoop = 0; allLoop < all.Count; allLoop++)
                  {
                     edge.AddValveId( all[allLoop].First );
                     edge.AddValveDistance( all[allLoop].Second );
                  }
                  edge.IsDivisible = savedValue;
                  network.SetEdgeData( refPointNodeValveID, edge );
               }
               else
               {
                  // Non-isolation valves are handled at their vertex. The vertex is made not
                  // closable for this one segment call, then set closable again.
                  HmiSegmentation engine2 = new HmiSegmentation( network );
                  HmiIdahoVertexData vertex = network.GetVertexData( curValveID ) as HmiIdahoVertexData;
                  vertex.IsClosable = false;
                  network.SetVertexData( curValveID, vertex );

                  segList = engine2.CreateSegmentForOneNode( curValveID, this.FindOutageSet );

                  vertex.IsClosable = true;
                  network.SetVertexData( curValveID, vertex );
               }

               if (segList != null)
               {
                  // Once curValveID is in criticalValveIDs, the remaining segments are skipped, so
                  // each valve adds at most one segment.
                  for (int segLoop = 0; segLoop < segList.Count; segLoop++)
                  {
                     if (criticalValveIDs.Contains( curValveID ))
                     {
                        continue;
                     }

                     HmiNetworkSegment current = segList.GetSegment( segLoop );
                     int refPipeID = 0;
                     if (refPipeIDs.Contains( curValveID ))
                     {
                        refPipeID = (int)refPipeIDs[curValveID];
                     }

                     // A segment is taken when it is the only one returned, when it holds the
                     // valve's reference pipe whole or in part, or when the valve is one of its
                     // closable nodes. Example: if an isolation valve on pipe 17 returns two
                     // segments, the first one containing pipe 17 is kept.
                     if ((segList.Count == 1 || (refPipeID > 0 && (current.SegmentPipes.Contains( refPipeID ) || this.ContainsPartialPipe( current.PartialPipes, refPipeID )))) || current.ClosableNodes.Contains( curValveID ))
                     {
                        tempColor++;
                        if (tempColor == 15)
                        {
                           tempColor++;
                        }

                        if (tempColor > maxColorWeWantToUse)
                        {
                           tempColor = 0;
                        }
                        criticalValveIDs.Add( curValveID );
                        current.colorIndex = tempColor;

                        // The copy gets its own newly made collections holding the same ids, so it
                        // does not share lists with the segment that engine2 returned.
                        HmiNetworkSegment copy = this.CopySegment( current );
                        segmentList.AddSegment( copy );
                     }
                  }
               }

               // Progress is position as a percentage of the valves left after scoping.
               curSegment = MathLibrary.ComputePercentage( position, idCombinedCol.Count );
               args = new CalculationStepProgressEventArgs( curSegment, progressText, stop );
               OnCalculationStepStarted( args );
               if (args.Cancel)
               {
                  stop = true;
                  OnCalculationStepFinished( EventArgs.Empty );
                  break;
               }
               OnCalculationStepFinished( EventArgs.Empty );
            }
            position++;
         }

         // A cancel discards all segments found so far, while criticalValveIDs still holds the
         // valves recorded before the cancel.
         if (stop)
         {
            return new HmiSegmentList( 0 );
         }

         return segmentList;
      }

      /// <summary>
      /// A linear scan that returns true at the first partial pipe with this pipe id. Every item is
      /// cast to HmiPartialPipe, so the list must hold only that type.
      /// </summary>
      private bool ContainsPartialPipe(IList partialPipes, int pipeID)
      {
         for (int loop = 0; loop < partialPipes.Count; loop++)
         {
            HmiPartialPipe partialPipe = (HmiPartialPipe)partialPipes[loop];
            if (partialPipe.PipeId == pipeID)
            {
               return true;
            }
         }
         return false;
      }

      /// <summary>
      /// New collections are created for all nine lists before the ids are added, and the color
      /// index is copied, so the result shares no list with the input.
      /// </summary>
      private HmiNetworkSegment CopySegment(HmiNetworkSegment segment)
      {
         HmiNetworkSegment retval = new HmiNetworkSegment();
         retval.closableNodes = new HmIDCollection();
         retval.closablePipes = new HmIDCollection();
         retval.isolationValves = new HmIDCollection();
         retval.outagePartialPipes = new ArrayList();
         retval.outageSetNodes = new HmIDCollection();
         retval.outageSetPipes = new HmIDCollection();
         retval.partialPipes = new ArrayList();
         retval.segmentNodes = new HmIDCollection();
         retval.segmentPipes = new HmIDCollection();

         retval.closableNodes.AddRange( segment.ClosableNodes );
         retval.closablePipes.AddRange( segment.closablePipes );
         retval.colorIndex = segment.colorIndex;
         retval.isolationValves.AddRange( segment.IsolationValves );
         ((ArrayList)retval.outagePartialPipes).AddRange( segment.OutagePartialPipes );
         retval.outageSetNodes.AddRange( segment.OutageSetNodes );
         retval.outageSetPipes.AddRange( segment.OutageSetPipes );
         ((ArrayList)retval.partialPipes).AddRange( segment.PartialPipes );
         retval.segmentNodes.AddRange( segment.SegmentNodes );
         retval.segmentPipes.AddRange( segment.SegmentPipes );
         return retval;
      }




      /// <summary>
      /// Runs one valve-based segmentation, then for each candidate valve merges every resulting
      /// segment that lists the valve as a closable node or an isolation valve into one new
      /// segment. Valves are chosen, sorted and scoped as in CalculateCriticalValveSegmentsV3.
      /// findOutages is not read; FindOutageSet decides whether outage lists are merged. An empty
      /// base result or a cancel returns an empty list.
      /// </summary>
      protected HmiSegmentList CalculateCriticalValveSegmentsV2(HmiSegmentation segmentationEngine, bool findOutages, out HmIDCollection criticalValveIDs)
      {
         HmiSegmentList segmentList = new HmiSegmentList(0);

         HmIDCollection valveIDs, isoValveIDs;
         this.GetValveIDs(this.GetCriticalityStudyGroupId(), this.CriticalityStudyId, out valveIDs, out isoValveIDs);

         int numValves = valveIDs.Count + isoValveIDs.Count;
         int position = 0;
         int curSegment = position;
         short maxColorWeWantToUse = 23;
         short tempColor = 0;
         segmentList = new HmiSegmentList(numValves);
         criticalValveIDs = new HmIDCollection(numValves);

         IDictionary<int, int> ElementTypeMap = DictionaryLibrary.NewDictionary<int, int>(numValves);
         valveIDs = this.SortIDs(valveIDs);
         isoValveIDs = this.SortIDs(isoValveIDs);
         foreach (int id in valveIDs)
         {
            ElementTypeMap[id] = this.DomainDataSet.DomainElementTypeID(id);
         }

         foreach (int id in isoValveIDs)
         {
            ElementTypeMap[id] = this.DomainDataSet.DomainElementTypeID(id);
         }

         HmIDCollection idCombinedCol = new HmIDCollection(numValves);
         idCombinedCol.AddRange(valveIDs);
         idCombinedCol.AddRange(isoValveIDs);

         IDictionary<int, int> ValveMap = DictionaryLibrary.NewDictionary<int, int>(idCombinedCol.Count);
         foreach (int id in idCombinedCol)
         {
            ValveMap[id] = id;
         }

         // Only the reference pipe ids are read here. No distances are needed, because no pipe
         // point is computed in this method.
         IField fieldPipeID = new ReferenceField(DomainDataSet.FieldManager.DomainElementField("HMITopologyReferenceNodeLinkID", "HMIDataSetTopology", "PressureIsolationValve") as IEditField);
         IHmIDToObjectDictionary refPipeIDs = (IHmIDToObjectDictionary)fieldPipeID.GetValues(isoValveIDs);
         IDictionary<int, HmIDCollection> refNodeValveIDsMap = DictionaryLibrary.NewDictionary<int, HmIDCollection>(refPipeIDs.Values.Count);
         foreach (DictionaryEntry pair in refPipeIDs)
         {
            if (pair.Value == null)
            {
               continue;
            }
            if (!refNodeValveIDsMap.ContainsKey((int)pair.Key))
            {
               refNodeValveIDsMap.Add((int)pair.Key, new HmIDCollection());
            }
            refNodeValveIDsMap[(int)pair.Key].Add((int)pair.Value);
         }
         this.ProcessSegmentationScope(ElementTypeMap, idCombinedCol, ValveMap, refPipeIDs);

         // This is the only segmentation run in this method. With scope type 1 it covers the
         // scope, with study type 2 it builds only the point segment on OPSPipeID, and otherwise
         // it covers the whole network.
         HmiSegmentList segmentsUsingClosablePipes = this.CalculateSegmentListUsingValves( segmentationEngine, this.FindOutageSet);
         
         if (segmentsUsingClosablePipes.Count == 0)
         {
            return new HmiSegmentList(0);
         }
         
         
         // Records, for each valve, the indexes of the base segments that list it. The merge pass
         // reads this map for every id in idCombinedCol.
         IDictionary<int, List<int>> elementToSegsMap = DictionaryLibrary.NewDictionary<int, List<int>>(idCombinedCol.Count);
         segmentList = new HmiSegmentList(idCombinedCol.Count);

         curSegment = 0;
         bool stop = false;
         string progressText = Support.Support.TextManager.Current["ProcessingSegmentsProgress"];

         for (int loop = 0; loop < idCombinedCol.Count; loop++)
         {
            CalculationStepProgressEventArgs args = new CalculationStepProgressEventArgs(curSegment, progressText, stop);
            OnCalculationStepStarted(args);
            if (args.Cancel)
            {
               stop = true;
               OnCalculationStepFinished(EventArgs.Empty);
               break;
            }

            int colID = idCombinedCol[loop];
            if (!elementToSegsMap.ContainsKey(colID))
            {
               elementToSegsMap.Add(colID, new List<int>());
            }

            for (int innerLoop = 0; innerLoop < segmentsUsingClosablePipes.Count; innerLoop++)
            {
               HmiNetworkSegment current = segmentsUsingClosablePipes.GetSegment(innerLoop);
               if (current.ClosableNodes.Contains(colID))
               {
                  elementToSegsMap[colID].Add(innerLoop);
               }
               else if (current.IsolationValves.Contains(colID))
               {
                  // This is an else-if, so a segment that lists the valve both ways is recorded
                  // only once.
                  elementToSegsMap[colID].Add(innerLoop);
               }
            }

            // Percent of valves scanned so far. Listeners get two chances per valve to cancel,
            // through the started events before and after the scan.
            curSegment = MathLibrary.ComputePercentage(loop, idCombinedCol.Count);
            args = new CalculationStepProgressEventArgs(curSegment, progressText, stop);
            OnCalculationStepStarted(args);
            if (args.Cancel)
            {
               stop = true;
               OnCalculationStepFinished(EventArgs.Empty);
               break;
            }
            OnCalculationStepFinished(EventArgs.Empty);
         }

         if (stop)
         {
            return new HmiSegmentList(0);
         }

         // The merge pass restarts the color sequence and the progress counter, and reports with
         // its own progress text.
         tempColor = 0;
         curSegment = 0;
         int iterPos = 0;
         progressText = Support.Support.TextManager.Current["MergingSegmentsProgress"];

         for (int loop = 0; loop < idCombinedCol.Count; loop++)
         {
            int element = idCombinedCol[loop];
            List<int> segs = elementToSegsMap[element];
            CalculationStepProgressEventArgs args = new CalculationStepProgressEventArgs(curSegment, progressText, stop);
            OnCalculationStepStarted(args);
            if (args.Cancel)
            {
               stop = true;
               OnCalculationStepFinished(EventArgs.Empty);
               break;
            }

            // All nine lists are created up front, so the AddRange helpers below always have a
            // target.
            HmiNetworkSegment newSegment = new HmiNetworkSegment();
            newSegment.closableNodes = new HmIDCollection();
            newSegment.closablePipes = new HmIDCollection();
            newSegment.outagePartialPipes = new ArrayList();
            newSegment.outageSetNodes = new HmIDCollection();
            newSegment.outageSetPipes = new HmIDCollection();
            newSegment.partialPipes = new ArrayList();
            newSegment.segmentPipes = new HmIDCollection();
            newSegment.segmentNodes = new HmIDCollection();
            newSegment.isolationValves = new HmIDCollection();

            // A valve that touches no base segment gets no merged segment and is not marked
            // critical.
            if (segs.Count > 0)
            {
               foreach (int cur in segs)
               {
                  HmiNetworkSegment curSeg = segmentsUsingClosablePipes.GetSegment(cur);
                  // These helpers skip ids already present, so a node shared by two merged
                  // segments appears once.
                  this.AddRange(newSegment.ClosableNodes, curSeg.ClosableNodes);
                  this.AddRange(newSegment.ClosablePipes, curSeg.ClosablePipes);
                  this.AddRange(newSegment.isolationValves, curSeg.IsolationValves);
                  // Outage pipes, nodes and partial pipes are merged only when FindOutageSet is
                  // on. Otherwise the merged segment's outage lists stay empty.
                  if (this.FindOutageSet)
                  {
                     this.AddRange((ArrayList)newSegment.OutagePartialPipes, (ArrayList)curSeg.OutagePartialPipes);
                     this.AddRange(newSegment.OutageSetPipes, curSeg.OutageSetPipes);
                     this.AddRange(newSegment.OutageSetNodes, curSeg.OutageSetNodes);
                  }
                  this.AddRange((ArrayList)newSegment.partialPipes, (ArrayList)curSeg.PartialPipes);
                  this.AddRange(newSegment.SegmentNodes, curSeg.SegmentNodes);
                  this.AddRange(newSegment.SegmentPipes, curSeg.SegmentPipes);
               }
               criticalValveIDs.Add(element);
               // This is a post-increment, so colors run 0 to 14, then 16 to 23, then wrap to 0.
               newSegment.colorIndex = tempColor++;
               if (tempColor == 15)
               {
                  tempColor++;
               }
               if (tempColor > maxColorWeWantToUse)
               {
                  tempColor = 0;
               }
               segmentList.AddSegment(newSegment);
               
            }

            

            // The valve itself is taken out of the merged segment's isolation valve and closable
            // node lists.
            if (newSegment.isolationValves.Contains(element))
            {
               newSegment.isolationValves.Remove(element);
            }

            if (newSegment.closableNodes.Contains(element))
            {
               newSegment.closableNodes.Remove(element);
            }


            // Percent of the distinct valves in elementToSegsMap. iterPos counts the completed
            // passes.
            int percent = MathLibrary.ComputePercentage(iterPos, elementToSegsMap.Count);
            args = new CalculationStepProgressEventArgs(percent, progressText, stop);
            OnCalculationStepStarted(args);
            if (args.Cancel)
            {
               stop = true;
               OnCalculationStepFinished(EventArgs.Empty);
               break;
            }

            iterPos++;
            OnCalculationStepFinished(EventArgs.Empty);
         }

         if (stop)
         {
            return new HmiSegmentList(0);
         }

         return segmentList;
      }

      /// <summary>
      /// Opens the result file named by m_OutputFileName and resets every cache, so it must follow
      /// InitializeEngineOutputFileName. It always returns true and sets errorMessage to empty.
      /// </summary>
      protected bool LoadEngine(out string errorMessage)
      {
         errorMessage = string.Empty;
         this.InitializeResultFile();
         return true;
      }

      /// <summary>
      /// Any exception while filling the record is traced and turned into a false return, which
      /// stops SaveResults and suppresses the file. The isolation valve list joins the closable nodes
      /// with the bounding isolation valves, so one valve can appear twice.
      /// </summary>
      protected virtual bool SaveSegmentResults(HmiNetworkSegment segment, out SegmentationSegmentRecord segmentRecord, ref double lengthOfCurrentSegment)
      {
         // Assigned before the try, so the out parameter is set even when filling fails.
         segmentRecord = new SegmentationSegmentRecord();
         try
         {
            HmIDCollection nodesInSegment = segment.SegmentNodes;
            HmIDCollection pipesInSegment = segment.SegmentPipes;
            HmIDCollection closableNodesInSegment = segment.ClosableNodes;

            HmIDCollection isolationValvesInSegment = new HmIDCollection(segment.ClosableNodes.Count + segment.IsolationValves.Count);
            isolationValvesInSegment.AddRange(segment.ClosableNodes);
            isolationValvesInSegment.AddRange(segment.IsolationValves);

            HmIDCollection closablePipesInSegment = segment.ClosablePipes;
            segmentRecord.NodesInSegment = nodesInSegment;
            segmentRecord.NumberOfNodesInSegment = nodesInSegment.Count;
            segmentRecord.PipesInSegment = pipesInSegment;
            segmentRecord.NumberOfPipesInSegment = pipesInSegment.Count;
            segmentRecord.ClosableNodesInSegment = closableNodesInSegment;
            segmentRecord.NumberOfClosableNodesInSegment = closableNodesInSegment.Count;
            segmentRecord.IsolationValvesInSegment = isolationValvesInSegment;
            segmentRecord.NumberOfIsolationValvesInSegment = isolationValvesInSegment.Count;
            segmentRecord.ColorIdOfSegment = segment.ColorIndex;
            // Lengths are computed before the partial-pipe records. The partial lengths cached
            // here from valve distances are therefore the ones GetPipeStatistics reuses for the
            // same start and stop pair.
            lengthOfCurrentSegment = segmentRecord.LengthOfSegment = this.CalculateLengthOfSegmentInFeet(segment, false);
            // Sums the outage-set pipes and the outage partial pipes in the same way.
            segmentRecord.LengthOfOutageSegment = this.CalculateLengthOfSegmentInFeet(segment, true);
            this.SavePartialPipeResultsForSegment(segment, ref segmentRecord);
            segmentRecord.FluidVolumeOfSegment = this.CalculateFluidVolumeOfSegment(segment);
            // The closable pipes are what this record stores as pipes with check valves.
            segmentRecord.PipesWithCheckValvesInSegment = closablePipesInSegment;
            segmentRecord.NumberOfPipesWithCheckValvesInSegment = closablePipesInSegment.Count;
         }
         catch (Exception ex)
         {
            TraceLibrary.WriteLine(HmTraceLevel.Error, this, "SaveSegmentResults", ex.ToString());
            return false;
         }
         return true;
      }

      /// <summary>
      /// Fills the contributing length and check-valve flag for one pipe record. A partial pipe
      /// uses the cached start/stop pair if present; otherwise it takes the line length between the
      /// two elements' geometry points. A whole pipe uses the cached pipe length.
      /// </summary>
      protected void GetPipeStatistics(SegmentationPartialPipeRecord partialPipeRecord, out double contributingPipeLength, out bool hasCheckValve)
      {
         contributingPipeLength = double.NaN;
         int pipeID = partialPipeRecord.PipeId;

         if (partialPipeRecord.IsPartial)
         {
            Pair key = new Pair(partialPipeRecord.StartNodeOrValveId, partialPipeRecord.StopNodeOrValveId);
            if (this.PartialPipeLengthByStartIDStopIDPairMap.Contains(key))
            {
               contributingPipeLength = (double)PartialPipeLengthByStartIDStopIDPairMap[key];
            }
            else
            {
               // A start element that no longer exists yields length 0 and no check valve. The
               // method returns before the check-valve cache is touched.
               if (!this.DomainDataSet.Exists(partialPipeRecord.StartNodeOrValveId))
               {
                  contributingPipeLength = 0;
                  hasCheckValve = false;
                  return;
               }

               int startElementTypeId = this.DomainDataSet.DomainElementTypeID(partialPipeRecord.StartNodeOrValveId);
               // Geometry fields are cached per element type, so start and stop elements of
               // different types each load their own field once.
               if (!GeometryFieldMap.Contains(startElementTypeId))
               {
                  this.GeometryFieldMap[startElementTypeId] = (Syrofen.Domain.IGeometryPointField)this.DomainDataSet.DomainElementManager(startElementTypeId).DomainElementField("HMIGeometry", "HmiDataSetGeometry");
               }
               Syrofen.Domain.IGeometryPointField startGeom = (Syrofen.Domain.IGeometryPointField)this.GeometryFieldMap[startElementTypeId];
               GeometryPoint startPoint = startGeom.GetPoint(partialPipeRecord.StartNodeOrValveId);

               int stopElementTypeId = this.DomainDataSet.DomainElementTypeID(partialPipeRecord.StopNodeOrValveId);
               if (!GeometryFieldMap.Contains(stopElementTypeId))
               {
                  this.GeometryFieldMap[stopElementTypeId] = (Syrofen.Domain.IGeometryPointField)this.DomainDataSet.DomainElementManager(stopElementTypeId).DomainElementField("HMIGeometry", "HmiDataSetGeometry");
               }
               Syrofen.Domain.IGeometryPointField stopGeom = (Syrofen.Domain.IGeometryPointField)this.GeometryFieldMap[stopElementTypeId];
               GeometryPoint stopPoint = stopGeom.GetPoint(partialPipeRecord.StopNodeOrValveId);

               // The length MathLibrary.CalculateLineLength gives for the two points is stored
               // under both key orders, so a later lookup with the ends reversed hits the cache.
               this.PartialPipeLengthByStartIDStopIDPairMap[key] = contributingPipeLength = MathLibrary.CalculateLineLength(startPoint, stopPoint);
               Pair key2 = new Pair(partialPipeRecord.StopNodeOrValveId, partialPipeRecord.StartNodeOrValveId);
               PartialPipeLengthByStartIDStopIDPairMap[key2] = PartialPipeLengthByStartIDStopIDPairMap[key];
            }
         }
         else
         {
            contributingPipeLength = this.GetPipeLength(pipeID);
         }

         // The answer from HasCheckValve is cached per pipe id, so each pipe is asked only once
         // per run.
         if (!HasCheckValveMap.Contains(pipeID))
         {
            HasCheckValveMap[pipeID] = this.HasCheckValve(pipeID);
         }

         hasCheckValve = (bool)HasCheckValveMap[pipeID];
      }

      /// <summary>
      /// The four engine progress events share one handler, and the engine's started and finished
      /// events map to step started and step finished. A null engine is ignored.
      /// </summary>
      protected void InitializeEngineEvents(HmiSegmentation segmentationEngine)
      {
         if (segmentationEngine == null)
         {
            return;
         }

         segmentationEngine.SegmentationCreateIdsProcess += new EventHandler(this.EngineCalculationStepProgressHandler);
         segmentationEngine.SegmentationOutageSetProcess += new EventHandler(this.EngineCalculationStepProgressHandler);
         segmentationEngine.SegmentationSegmentGraphProcess += new EventHandler(this.EngineCalculationStepProgressHandler);
         segmentationEngine.SegmentationSegmentProcess += new EventHandler(this.EngineCalculationStepProgressHandler);
         segmentationEngine.SegmentationStarted += new EventHandler(this.EngineCalculationStartedHandler);
         segmentationEngine.SegmentationFinished += new EventHandler(this.EngineCalculationFinishedHandler);
      }

      /// <summary>
      /// Removing a handler with a new delegate instance works because delegates compare equal by
      /// target and method. A null engine, as on the critical-valve path, is ignored.
      /// </summary>
      protected void DisposeEngineEvents(HmiSegmentation segmentationEngine)
      {
         if (segmentationEngine == null)
         {
            return;
         }

         segmentationEngine.SegmentationCreateIdsProcess -= new EventHandler(this.EngineCalculationStepProgressHandler);
         segmentationEngine.SegmentationOutageSetProcess -= new EventHandler(this.EngineCalculationStepProgressHandler);
         segmentationEngine.SegmentationSegmentGraphProcess -= new EventHandler(this.EngineCalculationStepProgressHandler);
         segmentationEngine.SegmentationSegmentProcess -= new EventHandler(this.EngineCalculationStepProgressHandler);
         segmentationEngine.SegmentationStarted -= new EventHandler(this.EngineCalculationStartedHandler);
         segmentationEngine.SegmentationFinished -= new EventHandler(this.EngineCalculationFinishedHandler);
      }


      /// <summary>
      /// Reads PipeUnifiedLengthField once per pipe id and serves later calls from the cache, which
      /// LoadEngine resets.
      /// </summary>
      protected double GetPipeLength(int pipeID)
      {
         if (PipeLengthByPipeIDMap.Contains(pipeID))
         {
            return PipeLengthByPipeIDMap[pipeID];
         }
         else
         {
            return PipeLengthByPipeIDMap[pipeID] = PipeUnifiedLengthField.GetDoubleValue(pipeID);
         }
      }


      /// <summary>
      /// Start and stop ids are cached together, so a start entry implies a stop entry. The values
      /// are boxed and cast back to int.
      /// </summary>
      protected void GetNodeIDsFromPipeID(int pipeId, out int startNodeId, out int stopNodeId)
      {
         if (!StartNodeIDByPipeIDMap.Contains(pipeId))
         {
            StartNodeIDByPipeIDMap[pipeId] = StartNodeField.GetValue(pipeId);
            StopNodeIDByPipeIDMap[pipeId] = StopNodeField.GetValue(pipeId);
         }

         startNodeId = (int)StartNodeIDByPipeIDMap[pipeId];
         stopNodeId = (int)StopNodeIDByPipeIDMap[pipeId];
      }

      /// <summary>
      /// Study type 2 takes the second group id from support element type 64, and any other type
      /// takes the first, so type 2 needs at least two groups. Both fields are read again on every
      /// call.
      /// </summary>
      protected int GetCriticalityStudyGroupId()
      {
         IField criticalStudyTypeField = this.DomainDataSet.FieldManager.SupportElementField("CriticalityStudyType", 65);
         int CriticalStudyType = (int)criticalStudyTypeField.GetValue(this.CriticalityStudyId);

         int index = 0;
         Syrofen.Domain.ISupportElementManager supportElementManager = this.DomainDataSet.SupportElementManager(64);

         if (CriticalStudyType == 2)
         {
            index = supportElementManager.ElementIDs()[1];
         }
         else
         {
            index = supportElementManager.ElementIDs()[0];
         }

         return index;
      }

      /// <summary>
      /// Passed to every engine call. In CalculateCriticalValveSegmentsV2 it also decides whether
      /// outage lists are merged.
      /// </summary>
      protected virtual bool FindOutageSet
      {
         get
         {
            return false;
         }
      }

      /// <summary>
      /// When false, RunImpl never reads the study type, so the engine branch always runs.
      /// </summary>
      protected virtual bool SupportsCriticalValves
      {
         get
         {
            return true;
         }
      }


      /// <summary>
      /// Loaded once from element type 71 and used to scale isolation valve distances.
      /// </summary>
      protected Syrofen.Domain.IUnitizedField HmiGeometryReferenceNodeDistanceFromEndPointField
      {
         get
         {
            if (this.m_HmiGeometryReferenceNodeDistanceFromEndPointField == null)
            {
               this.m_HmiGeometryReferenceNodeDistanceFromEndPointField = (IUnitizedField)DomainDataSet.DomainElementManager(71).DomainElementField("HMIGeometryReferenceNodeDistanceFromEndPoint", "HmiDataSetGeometry");
            }

            return this.m_HmiGeometryReferenceNodeDistanceFromEndPointField;
         }
      }

      /// <summary>
      /// Built once for PipeElementTypeID, so that value must not change after first use.
      /// StopNodeField follows the same rule.
      /// </summary>
      protected Support.Support.IField StartNodeField
      {
         get
         {
            if (this.m_StartNodeField == null)
            {
               this.m_StartNodeField = DomainDataSet.FieldManager.DomainElementField("HMITopologyStartNodeID", 2, this.PipeElementTypeID);
            }
            return this.m_StartNodeField;
         }
      }

      protected Support.Support.IField StopNodeField
      {
         get
         {
            if (this.m_StopNodeField == null)
            {
               this.m_StopNodeField = DomainDataSet.FieldManager.DomainElementField("HMITopologyStopNodeID", 2, this.PipeElementTypeID);
            }
            return this.m_StopNodeField;
         }
      }

      protected abstract PressureNetworkBuilderBase NewNetworkBuilder();

      /// <summary>
      /// studyType is the value RunImpl read. For types other than 0 and 2, the result is cast to
      /// HmiIdahoNetwork.
      /// </summary>
      protected abstract HmiNetwork CreateSegmentationNetwork(NetworkBuilderBase networkBuilder, int criticalityStudyID, int studyType, out NetworkInitializerBase networkInitializer);

      protected abstract bool IsPipe(int elementTypeID);

      protected abstract bool IsNode(int elementTypeID);

      protected abstract double GetPipeDiameter(int pipeID);

      protected abstract int PipeElementTypeID { get; }

      /// <summary>
      /// Its values feed GetPipeLength, and through it every length, volume and valve-distance
      /// calculation.
      /// </summary>
      protected abstract Syrofen.Domain.IUnitizedField PipeUnifiedLengthField { get; }

      /// <summary>
      /// This is the divisor when valve distances are scaled. A zero scaled length gives an
      /// infinite or NaN distance.
      /// </summary>
      protected abstract Syrofen.Domain.IUnitizedField ScaledLengthField { get; }

      /// <summary>
      /// Results are cached per pipe id in HasCheckValveMap.
      /// </summary>
      protected abstract bool HasCheckValve(int id);

      /// <summary>
      /// These caches are created with the object and replaced by InitializeStorage on each
      /// LoadEngine, so values never carry over from one run to the next.
      /// </summary>
      protected IHmIDToDoubleDictionary PipeLengthByPipeIDMap
      {
         get
         {
            return this.m_PipeLengthByPipeIDMap;
         }
      }


      /// <summary>
      /// Keys are Pair(start, stop) of element ids. Values are boxed doubles, stored under both key
      /// orders.
      /// </summary>
      protected IDictionary PartialPipeLengthByStartIDStopIDPairMap
      {
         get
         {
            return this.m_PartialPipeLengthByStartIDStopIDPairMap;
         }
      }

      protected IHmIDToDoubleDictionary FluidVolumeByPipeIDMap
      {
         get
         {
            return this.m_FluidVolumeByPipeIDMap;
         }
      }

      protected IHmIDToObjectDictionary HasCheckValveMap
      {
         get
         {
            return this.m_HasCheckValveMap;
         }
      }

      protected IHmIDToObjectDictionary StartNodeIDByPipeIDMap
      {
         get
         {
            return this.m_StartNodeIDByPipeIDMap;
         }
      }

      protected IHmIDToObjectDictionary StopNodeIDByPipeIDMap
      {
         get
         {
            return this.m_StopNodeIDByPipeIDMap;
         }
      }

      /// <summary>
      /// Loaded once from support element type 64. SaveResults reads it with the current group id.
      /// </summary>
      protected IField ConsiderValvesField
      {
         get
         {
            if (m_fieldConsiderValves == null)
            {
               m_fieldConsiderValves = DomainDataSet.FieldManager.SupportElementField("CriticalityStudyGroup_ConsiderValves", 64);
            }

            return m_fieldConsiderValves;
         }
      }

      /// <summary>
      /// Null until SaveResults first runs.
      /// </summary>
      protected SegmentationSystemRecord SystemRecord
      {
         get
         {
            return this.m_SystemRecord;
         }
      }

      /// <summary>
      /// Only CalculateCriticalValveSegmentsV3 reads this property. ProcessSegmentationScope and
      /// GetIsolationValveCalculatedDistance compare with 71 directly.
      /// </summary>
      protected virtual int IsolationValveTypeId
      {
         get
         {
            return 71;
         }
      }

      /// <summary>
      /// Returns a 1-based position on the edge: one past the index of the first stored valve whose
      /// distance is greater than distanceFromStart. If no valve is further, it returns
      /// NumberOfValves + 1. Example: distances 10, 40, 70 and a distance of 30 give 2; a distance
      /// of 80 gives 4. It never returns -1, and valveID is not used.
      /// </summary>
      private int FindNextValveIndex( HmiIdahoEdgeData edge, int valveID, double distanceFromStart )
      {
         int toReturn = 0;

         for (int loop = 0; loop < edge.NumberOfValves; loop++)
         {
            double curDist = edge.GetValveDistance( loop );
            if (distanceFromStart < curDist)
            {
               toReturn = loop + 1;
               break;
            }
         }

         if(toReturn == 0)
         {
            toReturn = edge.NumberOfValves + 1;
         }

         return toReturn;
      }


      /// <summary>
      /// Selects the isolation valves that reference pipeID, sorted by stored distance, drops
      /// valveID and returns a 1-based position. The loop does not stop at a match, so the last
      /// farther valve wins. Example: distances 10, 40 and 70 give 3 for 30 and 4 for 80. A pipe
      /// with no valves gives -1.
      /// </summary>
      private int FindNextValveIndex(int pipeID, int valveID, double distanceFromStart)
      {
         IField referencePipeField = this.DomainDataSet.FieldManager.DomainElementField("HMITopologyReferenceNodeLinkID", "HMIDataSetTopology", "PressureIsolationValve");
         IField distance = this.DomainDataSet.FieldManager.DomainElementField("HMIGeometryReferenceNodeDistanceFromEndPoint", "HmiDataSetGeometry", "PressureIsolationValve");
         IDomainElementManager valveManager = this.DomainDataSet.DomainElementManager(71);
         FilterContextCollection filter = new FilterContextCollection();
         filter.Add(referencePipeField, ComparisonOperator.IsEqualTo, pipeID);
         SortContextCollection sortContext = new SortContextCollection();
         sortContext.Add(distance, SortOrder.Ascending);

         using (IHmIDDelayedCollection coll = valveManager.SelectElementIDs(sortContext, filter))
         {
            if (coll.Count == 0)
            {
               return -1;
            }
            IHmIDToDoubleDictionary distances = (IHmIDToDoubleDictionary)distance.GetValues(new HmIDCollection((HmIDCollection)coll));

            int toReturn = 0;
            // The distances were fetched before this removal and are keyed by id, so removing the
            // valve leaves the lookups intact.
            if (coll.Contains(valveID))
            {
               coll.Remove(valveID);
            }

            for (int loop = 0; loop < coll.Count; loop++)
            {
               double curDist = distances[coll[loop]];
               if (distanceFromStart < curDist)
               {
                  toReturn = loop + 1;
               }
            }

            if (toReturn == 0)
            {
               toReturn = coll.Count + 1;
            }

            return toReturn;
         }
         
      }

      /// <summary>
      /// Acts when the scope type is 1 and the scope selection set is non-empty. It then drops
      /// valves outside the scope from ids and valveMap, judging isolation valves by their
      /// reference pipe and other valves by their own id. Override records are applied afterwards
      /// in every case.
      /// </summary>
      private void ProcessSegmentationScope(IDictionary<int, int> elementTypeMap, HmIDCollection ids, IDictionary<int, int> valveMap, IHmIDToObjectDictionary refPipeIDs)
      {
         IField scopeType = this.DomainDataSet.SupportElementManager(65).SupportElementField("SegmentationScopeType");
         if ((int)scopeType.GetValue(CriticalityStudyId) == 1)
         {
            HmIDCollection pipeCol; HmIDCollection nodeCol;
            if (this.GetSegmentationScope(out pipeCol, out nodeCol))
            {
               IDictionary<int, int> flaggedCol = DictionaryLibrary.NewDictionary<int, int>(pipeCol.Count + nodeCol.Count);
               foreach (int id in pipeCol)
               {
                  flaggedCol[id] = id;
               }

               foreach (int id in nodeCol)
               {
                  flaggedCol[id] = id;
               }

               HmIDCollection valvePipeSeg = new HmIDCollection(ids.Count);
               foreach (int id in ids)
               {
                  if (elementTypeMap[id] == 71)
                  {
                     // A valve with no reference pipe, a zero one, or one that no longer exists is
                     // kept.
                     if (refPipeIDs[id] != null)
                     {
                        int refPipeId = (int)refPipeIDs[id];
                        if (refPipeId != 0 && this.DomainDataSet.Exists(refPipeId) && !flaggedCol.ContainsKey(refPipeId))
                        {
                           valvePipeSeg.Add(id);
                        }
                     }
                  }
                  else
                  {
                     if (!flaggedCol.ContainsKey(id))
                     {
                        valvePipeSeg.Add(id);
                     }
                  }
               }

               // Removal waits until the scan ends, so ids is not changed while it is being
               // enumerated.
               foreach (int remove in valvePipeSeg)
               {
                  ids.Remove(remove);
                  valveMap.Remove(remove);
               }
            }
         }

         this.RemoveOverrideElements(ids);
      }

      /// <summary>
      /// Returns the 1-based position of the first isolation valve on pipeID, sorted by stored
      /// distance, that lies beyond OPSDistanceFromStart. Example: distances 10, 40 and 70 give 3
      /// for 50 and 4 for 90. A pipe with no such valves gives -1.
      /// </summary>
      private int FindNextValveIndex(int pipeID)
      {
         IField referencePipeField = this.DomainDataSet.FieldManager.DomainElementField("HMITopologyReferenceNodeLinkID", "HMIDataSetTopology", "PressureIsolationValve");
         IField distance = this.DomainDataSet.FieldManager.DomainElementField("HMIGeometryReferenceNodeDistanceFromEndPoint", "HmiDataSetGeometry", "PressureIsolationValve");
         IDomainElementManager valveManager = this.DomainDataSet.DomainElementManager(71);
         FilterContextCollection filter = new FilterContextCollection();
         filter.Add(referencePipeField, ComparisonOperator.IsEqualTo, pipeID);
         SortContextCollection sortContext = new SortContextCollection();
         sortContext.Add(distance, SortOrder.Ascending);

         using (IHmIDDelayedCollection coll = valveManager.SelectElementIDs(sortContext, filter))
         {
            if (coll.Count == 0)
            {
               return -1;
            }
            IHmIDToDoubleDictionary distances = (IHmIDToDoubleDictionary)distance.GetValues(new HmIDCollection((HmIDCollection)coll));

            int toReturn = 0;

            for (int loop = 0; loop < coll.Count; loop++)
            {
               double curDist = distances[coll[loop]];
               if (this.OPSDistanceFromStart < curDist)
               {
                  toReturn = loop + 1;
                  break;
               }
            }

            if (toReturn == 0)
            {
               toReturn = coll.Count + 1;
            }

            return toReturn;
         }
      }

      /// <summary>
      /// Groups ids by element type, sorts each group by label in ascending smart-label order, and
      /// appends the groups in the dictionary's enumeration order.
      /// </summary>
      private HmIDCollection SortIDs(HmIDCollection ids)
      {
         IDictionary<int, HmIDCollection> ByTypeDictionary = DictionaryLibrary.NewDictionary<int, HmIDCollection>(ids.Count);
         foreach (int id in ids)
         {
            int typeID = this.DomainDataSet.DomainElementTypeID(id);
            if (!ByTypeDictionary.ContainsKey(typeID))
            {
               ByTypeDictionary.Add(typeID, new HmIDCollection());
            }
            ByTypeDictionary[typeID].Add(id);
         }

         HmIDCollection retCol = new HmIDCollection(ids.Count);

         foreach (KeyValuePair<int, HmIDCollection> pair in ByTypeDictionary)
         {
            IDomainElementManager manager = this.DomainDataSet.DomainElementManager(pair.Key);
            FilterContextCollection filter = new FilterContextCollection();
            filter.IdsToFilter = pair.Value;
            SortContextCollection sort = new SortContextCollection();
            sort.UseSmartLabels = true;
            IField labelField = manager.ModelingElementField( "Label" );
            sort.Add(labelField, SortOrder.Ascending);

            using (IHmIDDelayedCollection col = manager.SelectElementIDs(sort, filter))
            {
               retCol.AddRange(new HmIDCollection((HmIDCollection)col));
            }
         }

         return retCol;
      }

      /// <summary>
      /// Appends each partial pipe of items2 unless items1 already holds one for the same pipe with
      /// the same start and stop. Only the last entry per pipe id in items1 is compared, and
      /// entries added here are never compared, so repeats within items2 are all added. A null
      /// items2 adds nothing.
      /// </summary>
      private void AddRange(ArrayList items1, ArrayList items2)
      {
         if (items2 != null)
         {
            IDictionary<int, HmiPartialPipe> compareCol = DictionaryLibrary.NewDictionary<int, HmiPartialPipe>(items1.Count);
            foreach (HmiPartialPipe pp in items1)
            {
               compareCol[pp.PipeId] = pp;
            }

            foreach (HmiPartialPipe pp in items2)
            {
               if (!compareCol.ContainsKey(pp.PipeId))
               {
                  items1.Add(pp);
               }
               else
               {
                  if (compareCol[pp.PipeId].StartNodeOrValveId != pp.StartNodeOrValveId || compareCol[pp.PipeId].StopNodeOrValveId != pp.StopNodeOrValveId)
                  {
                     items1.Add(pp);
                  }
               }
            }
         }
      }


      /// <summary>
      /// Appends the ids from ids2 that ids1 did not hold when the call began. Repeats within ids2
      /// are all added, and a null ids2 adds nothing.
      /// </summary>
      private void AddRange(HmIDCollection ids1, HmIDCollection ids2)
      {
         if (ids2 != null)
         {
            IDictionary<int, int> compareCol = DictionaryLibrary.NewDictionary<int, int>(ids2.Count);
            foreach (int id in ids1)
            {
               compareCol[id] = id;
            }

            foreach (int id in ids2)
            {
               if (!compareCol.ContainsKey(id))
               {
                  ids1.Add(id);
               }
            }
         }
      }

      /// <summary>
      /// Removes ids named by the group's override records whose UseInIsolationTrace value is 2,
      /// provided the id is positive, still exists and is present in ids.
      /// </summary>
      private void RemoveOverrideElements(HmIDCollection ids)
      {
         IField overrideField = this.DomainDataSet.FieldManager.SupportElementField("ElementOverrideCollection", 64);
         ICollectionFieldListManager overrideCol = (ICollectionFieldListManager)overrideField.GetValue(this.GetCriticalityStudyGroupId());
         IField overrideElementIdField = new ReferenceField(overrideCol.Field("ElementOverrideCollection_OverrideElementID") as IEditField);
         IField useInIsoTraceField = overrideCol.Field("UseInIsolationTrace");
         for (int recordLoop = 0; recordLoop < overrideCol.Count; recordLoop++)
         {
            int overrideID = (int)overrideElementIdField.GetValue(recordLoop);
            if (overrideID > 0 && this.DomainDataSet.Exists(overrideID) && (int)useInIsoTraceField.GetValue(recordLoop) == 2 && ids.Contains(overrideID))
            {
               ids.Remove(overrideID);
            }
         }
      }

      /// <summary>
      /// Walks the parent chain up to the topmost type and tests whether that type's name is
      /// BaseIdahoNode. A type with no parent is tested itself.
      /// </summary>
      private bool IsBaseNodeType(int nodeId)
      {
         int typeId = this.DomainDataSet.DomainElementTypeID(nodeId);
         IDomainElementType elemType = this.DomainDataSet.DomainDataSetType().DomainElementType(typeId);

         int parentId = elemType.ParentID;
         while (parentId > 0)
         {
            elemType = this.DomainDataSet.DomainDataSetType().DomainElementType(parentId);
            if (elemType.ParentID < 1)
            {
               break;
            }

            parentId = elemType.ParentID;
         }

         if (elemType.Name == "BaseIdahoNode")
         {
            return true;
         }
         
         return false;
      }

      /// <summary>
      /// Collects the active valves of five element types into valveIDs, each type only when its
      /// status in the group is below 2. The active isolation valves go into isoValveIDs by the
      /// same test. Override records with UseInIsolationTrace 2 then remove their id from the first
      /// list that holds it.
      /// </summary>
      private void GetValveIDs(int criticalityGroupID, int criticalityStudyId, out HmIDCollection valveIDs, out HmIDCollection isoValveIDs)
      {
         IField gpvCritStatus = this.DomainDataSet.FieldManager.SupportElementField("GpvCritStatus", 64);
         IField tcvCritStatus = this.DomainDataSet.FieldManager.SupportElementField("TcvCritStatus", 64);
         IField prvCritStatus = this.DomainDataSet.FieldManager.SupportElementField("PrvCritStatus", 64);
         IField pbvCritStatus = this.DomainDataSet.FieldManager.SupportElementField("PbvCritStatus", 64);
         IField psvCritStatus = this.DomainDataSet.FieldManager.SupportElementField("PsvCritStatus", 64);
         IField fcvCritStatus = this.DomainDataSet.FieldManager.SupportElementField("FcvCritStatus", 64);
         IField isoCritStatus = this.DomainDataSet.FieldManager.SupportElementField("IsoCritStatus", 64);

         valveIDs = new HmIDCollection();
         if ((int)gpvCritStatus.GetValue(criticalityGroupID) < 2)
         {
            valveIDs.AddRange(this.GetIDs(62));
         }

         if ((int)tcvCritStatus.GetValue(criticalityGroupID) < 2)
         {
            valveIDs.AddRange(this.GetIDs(61));
         }

         if ((int)prvCritStatus.GetValue(criticalityGroupID) < 2)
         {
            valveIDs.AddRange(this.GetIDs(64));
         }

         if ((int)psvCritStatus.GetValue(criticalityGroupID) < 2)
         {
            valveIDs.AddRange(this.GetIDs(65));
         }

         if ((int)fcvCritStatus.GetValue(criticalityGroupID) < 2)
         {
            valveIDs.AddRange(this.GetIDs(60));
         }

         isoValveIDs = new HmIDCollection();
         if ((int)isoCritStatus.GetValue(criticalityGroupID) < 2)
         {
            isoValveIDs.AddRange( this.GetIDs( 71 ) );
         }


         IField overrideField = this.DomainDataSet.FieldManager.SupportElementField("ElementOverrideCollection", 64);
         ICollectionFieldListManager overrideCol = (ICollectionFieldListManager)overrideField.GetValue(this.GetCriticalityStudyGroupId());
         IField overrideElementIdField = new ReferenceField(overrideCol.Field("ElementOverrideCollection_OverrideElementID") as IEditField);
         IField useInIsoTraceField = overrideCol.Field("UseInIsolationTrace");

         for (int recordLoop = 0; recordLoop < overrideCol.Count; recordLoop++)
         {
            int usage = (int)useInIsoTraceField.GetValue(recordLoop);
            if (usage == 2)
            {
               int overrideID = (int)overrideElementIdField.GetValue(recordLoop);
               if (valveIDs.Contains(overrideID))
               {
                  valveIDs.Remove(overrideID);
               }
               else if (isoValveIDs.Contains(overrideID))
               {
                  isoValveIDs.Remove(overrideID);
               }
            }
         }
      }


      /// <summary>
      /// Returns the ids of one element type whose active-topology flag is true, using an empty
      /// sort context.
      /// </summary>
      private HmIDCollection GetIDs(int elementTypeID)
      {
         IDomainElementManager manager = DomainDataSet.DomainElementManager(elementTypeID);
         Syrofen.Support.Support.IField status = manager.DomainElementField("HMIActiveTopologyIsActive", "HMIActiveTopology");
         FilterContextCollection filter = new FilterContextCollection();
         filter.Add(status, ComparisonOperator.IsEqualTo, true);
         
         using (IHmIDDelayedCollection col = manager.SelectElementIDs(new SortContextCollection(), filter))
         {
            return new HmIDCollection((HmIDCollection)col);
         }
      }
      
      

      /// <summary>
      /// With scope type 1, segments only the scoped pipes and nodes, or returns an empty list when
      /// the scope is empty or absent. Otherwise, study type 2 builds the segment around OPSPipeID,
      /// and all other types segment the whole network.
      /// </summary>
      protected HmiSegmentList CalculateSegmentListUsingValves(HmiSegmentation segmentationEngine, bool findOutageSet)
      {
         HmiSegmentList segmentList = null;
         Support.Support.IField segmentationScopeTypeField = DomainDataSet.SupportElementManager(65).SupportElementField("SegmentationScopeType");
         if ((int)segmentationScopeTypeField.GetValue(CriticalityStudyId) == 1)
         {
            HmIDCollection pipesScope = new HmIDCollection();
            HmIDCollection nodesScope = new HmIDCollection();

            if (this.GetSegmentationScope(out pipesScope, out nodesScope))
            {
               segmentList = segmentationEngine.CreateSegmentsOfSelectedElementsWithEvents(0, pipesScope, nodesScope, new ArrayList(), false, findOutageSet, true);
            }
            else
            {
               segmentList = new HmiSegmentList(0);
            }
         }
         else
         {
            IField CritStudyTypeField = DomainDataSet.FieldManager.SupportElementField("CriticalityStudyType", 65);
            int CritStudyType = (int)CritStudyTypeField.GetValue(CriticalityStudyId);
            if (CritStudyType == 2)
            {
               int refPointNodeValveID = this.FindNextValveIndex(this.OPSPipeID);
               // -1 means the pipe has no isolation valves, so the whole pipe is segmented. Both
               // calls here pass true for outage sets rather than findOutageSet.
               if (refPointNodeValveID == -1)
               {
                  segmentList = segmentationEngine.CreateSegmentForOnePipe(this.OPSPipeID, true);
               }
               else
               {
                  segmentList = segmentationEngine.CreateSegmentForPipePointWithNextValveIndex(OPSPipeID, refPointNodeValveID, true);
               }
            }
            else
            {
               segmentList = segmentationEngine.CreateAllSegmentsWithEvents( findOutageSet, true );
            }
         }

         return segmentList;
      }

      /// <summary>
      /// Scope type 1 with a usable scope segments only the scoped pipes; the scoped nodes are not
      /// passed. Without a usable scope it falls back to all closable-pipe segments, whereas
      /// CalculateSegmentListUsingValves returns an empty list in that case.
      /// </summary>
      protected HmiSegmentList CalculateSegmentListUsingClosablePipes(HmiSegmentation segmentationEngine, bool findOutageSet)
      {
         HmiSegmentList segmentList;
         Support.Support.IField segmentationScopeTypeField = DomainDataSet.SupportElementManager(65).SupportElementField("SegmentationScopeType");
         if ((int)segmentationScopeTypeField.GetValue(CriticalityStudyId) == 1)
         {
            HmIDCollection pipesScope = new HmIDCollection();
            HmIDCollection nodesScope = new HmIDCollection();

            if (this.GetSegmentationScope(out pipesScope, out nodesScope))
            {
               segmentList = segmentationEngine.CreateSelectedClosablePipeSegments(pipesScope, findOutageSet);
            }
            else
            {
               segmentList = segmentationEngine.CreateAllClosablePipeSegments(findOutageSet);
            }
         }
         else
         {
            segmentList = segmentationEngine.CreateAllClosablePipeSegments(findOutageSet);
         }

         return segmentList;
      }
      
      

      /// <summary>
      /// Reads the study's scope selection set and splits its active elements into pipes and nodes
      /// using IsPipe. It returns true whenever the set exists and is non-empty, even if none of
      /// its elements are active, which leaves both lists empty.
      /// </summary>
      private bool GetSegmentationScope(out HmIDCollection pipeScopeCollection, out HmIDCollection nodeScopeCollection)
      {
         pipeScopeCollection = new HmIDCollection();
         nodeScopeCollection = new HmIDCollection();
         HmIDCollection scopeIDs = new HmIDCollection();
         ISupportElementManager critManager = this.DomainDataSet.SupportElementManager(65);
         IField selectionSetField = critManager.SupportElementField("NetworkSubsetType_SegmentationScopeSelectionSetID");
         int scopeSelectionSetID = (int)selectionSetField.GetValue(this.CriticalityStudyId);
         if (scopeSelectionSetID > 0 && this.DomainDataSet.SelectionSetManager.Exists(scopeSelectionSetID))
         {
            ISelectionSetManager selectionSetManager = critManager.DomainDataSet.SelectionSetManager;
            IEditField selectionSetElementsField = (IEditField)selectionSetManager.ModelingElementField("SelectionSetElementIDs");
            scopeIDs = (HmIDCollection)selectionSetElementsField.GetValue(scopeSelectionSetID);
            if (scopeIDs.Count > 0)
            {
               HmIDCollection.IHmIDCollectionEnumerator enumerator = scopeIDs.GetEnumerator();
               while (enumerator.MoveNext())
               {
                  int id = enumerator.Current;
                  int typeID = this.DomainDataSet.DomainElementTypeID(id);
                  Support.Support.IField status = this.DomainDataSet.DomainElementManager(typeID).DomainElementField("HMIActiveTopologyIsActive", "HMIActiveTopology");
                  if ((bool)status.GetValue(id))
                  {
                     if (this.IsPipe(typeID))
                     {
                        pipeScopeCollection.Add(id);
                     }
                     else
                     {
                        nodeScopeCollection.Add(id);
                     }
                  }
               }
               return true;
            }
         }
         return false;
      }

      /// <summary>
      /// Sums whole-pipe lengths and partial-pipe lengths from the segment lists, or from the
      /// outage lists for an outage segment. A partial length is the gap between its two ends'
      /// calculated distances along the pipe, cached under both key orders.
      /// </summary>
      private double CalculateLengthOfSegmentInFeet(HmiNetworkSegment segment, bool isOutageSegment)
      {
         HmIDCollection.IHmIDCollectionEnumerator enumerator;
         ArrayList partialpipes;
         if (isOutageSegment)
         {
            enumerator = segment.OutageSetPipes.GetEnumerator();
            partialpipes = (ArrayList)segment.OutagePartialPipes;
         }
         else
         {
            enumerator = segment.SegmentPipes.GetEnumerator();
            partialpipes = (ArrayList)segment.PartialPipes;
         }

         double lengthOfSegment = 0;
         while (enumerator.MoveNext())
         {
            // The absolute value is added, so a negative stored length still adds positively.
            lengthOfSegment += Math.Abs(GetPipeLength(enumerator.Current));
         }

         for (int i = 0; i < partialpipes.Count; i++)
         {
            HmiPartialPipe partialPipe = (HmiPartialPipe)partialpipes[i];
            int startNodeId = partialPipe.StartNodeOrValveId;
            int stopNodeId = partialPipe.StopNodeOrValveId;
            Pair pair = new Pair(startNodeId, stopNodeId);

            if (!PartialPipeLengthByStartIDStopIDPairMap.Contains(pair))
            {
               int pipeId = partialPipe.PipeId;
               if (!this.DomainDataSet.Exists(pipeId))
               {
                  TraceLibrary.WriteLine(HmTraceLevel.Error, this, "CalculateLengthOfSegmentInFeet", "PipeID " + pipeId.ToString() + " not found.");
                  // A partial pipe whose pipe no longer exists adds nothing to the total.
                  continue;
               }

               double startDist = GetIsolationValveCalculatedDistance(startNodeId, pipeId);
               double stopDist = GetIsolationValveCalculatedDistance(stopNodeId, pipeId);
               // Example: on a pipe of length 300, a start-node end sits at 300 and a valve
               // calculated at 200 sits at 200, giving a partial length of 100.
               PartialPipeLengthByStartIDStopIDPairMap[pair] = Math.Abs(startDist - stopDist);
               Pair pair2 = new Pair(stopNodeId, startNodeId);
               PartialPipeLengthByStartIDStopIDPairMap[pair2] = PartialPipeLengthByStartIDStopIDPairMap[pair];
            }

            lengthOfSegment += (double)PartialPipeLengthByStartIDStopIDPairMap[pair];
         }

         return lengthOfSegment;
      }

      /// <summary>
      /// Volume is length times π·d²/4. Whole-pipe volumes are cached per pipe. Partial pipes use
      /// the cached partial length and are skipped when the pipe or either end no longer exists.
      /// Example: length 10 and diameter 2 give about 31.4.
      /// </summary>
      private double CalculateFluidVolumeOfSegment(HmiNetworkSegment segment)
      {
         HmIDCollection.IHmIDCollectionEnumerator enumerator = segment.SegmentPipes.GetEnumerator();
         double fluidVolume = 0;
         double diameter = 0.0;
         while (enumerator.MoveNext())
         {
            // Check if the volume is already cached, if not, save it there.
            if (!FluidVolumeByPipeIDMap.Contains(enumerator.Current))
            {
               diameter = this.GetPipeDiameter(enumerator.Current);
               FluidVolumeByPipeIDMap[enumerator.Current] = GetPipeLength(enumerator.Current) * diameter * diameter * Math.PI / 4;
            }

            fluidVolume += FluidVolumeByPipeIDMap[enumerator.Current];
         }

         ArrayList partialPipes = (ArrayList)segment.PartialPipes;
         for (int i = 0; i < partialPipes.Count; i++)
         {
            HmiPartialPipe partialPipe = (HmiPartialPipe)partialPipes[i];
            int startNodeId = partialPipe.StartNodeOrValveId;
            int stopNodeId = partialPipe.StopNodeOrValveId;
            Pair makeKey = new Pair(startNodeId, stopNodeId);
            int pipeId = partialPipe.PipeId;

            // Check if the element id still exists.
            if (this.DomainDataSet.Exists(startNodeId) && this.DomainDataSet.Exists(stopNodeId) && this.DomainDataSet.Exists(pipeId))
            {
               if (!PartialPipeLengthByStartIDStopIDPairMap.Contains(makeKey))
               {

                  double startDist = GetIsolationValveCalculatedDistance(startNodeId, pipeId);
                  double stopDist = GetIsolationValveCalculatedDistance(stopNodeId, pipeId);
                  PartialPipeLengthByStartIDStopIDPairMap[makeKey] = Math.Abs(startDist - stopDist);
                  Pair makeKeyReverse = new Pair(stopNodeId, startNodeId);
                  PartialPipeLengthByStartIDStopIDPairMap[makeKeyReverse] = PartialPipeLengthByStartIDStopIDPairMap[makeKey];
               }

               // Determine the fluid volume.
               double lengthOfPipe = (double)PartialPipeLengthByStartIDStopIDPairMap[makeKey];
               diameter = this.GetPipeDiameter(pipeId);
               fluidVolume = fluidVolume + lengthOfPipe * diameter * diameter * Math.PI / 4;
            }
         }
         return fluidVolume;
      }

      /// <summary>
      /// Partial pipes fill the first slots and whole pipes follow; arrayIndex carries on from the
      /// partial count. Whole pipes take their ends from the topology start and stop fields.
      /// </summary>
      private void SavePartialPipeResultsForSegment(HmiNetworkSegment segment, ref SegmentationSegmentRecord segmentationSegmentRecord)
      {
         // The segment's partial pipes are copied into a new ArrayList before indexing.
         ArrayList partialPipes = new ArrayList(segment.PartialPipes);
         int partialPipesCount = partialPipes.Count;
         int segmentPipesCount = segment.SegmentPipes.Count;
         double contributingPipeLength;
         bool hasCheckValve;
         SegmentationPartialPipeRecord partialPipeRecord = null;
         HmiPartialPipe partialPipe = null;
         segmentationSegmentRecord.PartialPipeRecords = new SegmentationPartialPipeRecord[partialPipesCount + segmentPipesCount];

         int arrayIndex = 0;
         for (arrayIndex = 0; arrayIndex < partialPipesCount; ++arrayIndex)
         {
            partialPipeRecord = new SegmentationPartialPipeRecord();
            partialPipe = (HmiPartialPipe)partialPipes[arrayIndex];
            partialPipeRecord.PipeId = partialPipe.PipeId;
            partialPipeRecord.StartNodeOrValveId = partialPipe.StartNodeOrValveId;
            partialPipeRecord.StopNodeOrValveId = partialPipe.StopNodeOrValveId;
            partialPipeRecord.IsPartial = true;
            this.GetPipeStatistics(partialPipeRecord, out contributingPipeLength, out hasCheckValve);
            partialPipeRecord.ContributingPipeLength = contributingPipeLength;
            partialPipeRecord.HasCheckValve = hasCheckValve;
            segmentationSegmentRecord.PartialPipeRecords[arrayIndex] = partialPipeRecord;

         }

         HmIDCollection.IHmIDCollectionEnumerator pipesEnumerator = segment.SegmentPipes.GetEnumerator();
         while (pipesEnumerator.MoveNext())
         {
            partialPipeRecord = new SegmentationPartialPipeRecord();
            partialPipeRecord.PipeId = pipesEnumerator.Current;
            int startId, stopId;
            this.GetNodeIDsFromPipeID(pipesEnumerator.Current, out startId, out stopId);
            partialPipeRecord.StartNodeOrValveId = startId;
            partialPipeRecord.StopNodeOrValveId = stopId;
            partialPipeRecord.IsPartial = false;
            this.GetPipeStatistics(partialPipeRecord, out contributingPipeLength, out hasCheckValve);
            partialPipeRecord.ContributingPipeLength = contributingPipeLength;
            partialPipeRecord.HasCheckValve = hasCheckValve;
            // arrayIndex carries on from the partial count. Example: with 2 partial and 3 whole
            // pipes, slots 0–1 hold partial pipes and slots 2–4 whole pipes.
            segmentationSegmentRecord.PartialPipeRecords[arrayIndex++] = partialPipeRecord;
         }

         segmentationSegmentRecord.NumberOfPartialPipesInSegment = segmentationSegmentRecord.PartialPipeRecords.Length;
      }

      /// <summary>
      /// Closes any earlier file and storage manager, opens the new file with a fresh manager and
      /// write context, and replaces every cache.
      /// </summary>
      private void InitializeStorage(string fileName)
      {
         if (this.m_BinaryStorageFile != null)
         {
            this.m_BinaryStorageFile.Close();
         }

         if (this.m_StorageManager != null)
         {
            this.m_StorageManager.Close();
         }

         this.m_BinaryStorageFile = this.NewBinaryStorageResultFile(fileName);
         this.m_StorageManager = new StorageManagerBase(this.m_BinaryStorageFile);
         this.m_StorageWriteContext = new StorageWriteContext(0, new Version(1, 0, 0, 0), string.Empty);
         this.m_PipeLengthByPipeIDMap = new HmIDToDoubleHashtable(5000);
         this.m_PartialPipeLengthByStartIDStopIDPairMap = new Hashtable(1000);
         this.m_FluidVolumeByPipeIDMap = new HmIDToDoubleHashtable(5000);
         this.m_HasCheckValveMap = new HmIDToObjectHashtable(5000);
         this.m_StartNodeIDByPipeIDMap = new HmIDToObjectHashtable(5000);
         this.m_StopNodeIDByPipeIDMap = new HmIDToObjectHashtable(5000);
      }

      /// <summary>
      /// Register, write and close must run in this order. After Close, the manager is not used
      /// again until InitializeStorage creates a new one.
      /// </summary>
      private void RegisterAndCloseResults(SegmentationSystemRecordReaderWriter systemRecordReaderWriter)
      {
         this.m_StorageManager.Register(systemRecordReaderWriter);
         this.m_StorageManager.Write(this.m_StorageWriteContext);
         this.m_StorageManager.Close();
      }

      private void InitializeResultFile()
      {
         string filename = this.GetOutputFileName();
         this.InitializeStorage(filename);
      }

      private string GetOutputFileName()
      {
         return this.m_OutputFileName;
      }

      /// <summary>
      /// Scales the stored distance by pipe length over scaled length. Example: a stored distance
      /// of 50, a scaled length of 150 and a pipe length of 300 give 100.
      /// </summary>
      private double GetIsolationValveDistanceFromEndPoint(int valveId, int pipeId)
      {
         double valveDistScaled = HmiGeometryReferenceNodeDistanceFromEndPointField.GetDoubleValue(valveId);
         return valveDistScaled * (this.GetPipeLength(pipeId) / ScaledLengthField.GetDoubleValue(pipeId));
      }

      /// <summary>
      /// For an isolation valve, returns its scaled distance, or the pipe length minus that
      /// distance when the valve's IsDistanceFromStartField flag is set. For any other element,
      /// returns the full pipe length if it is the pipe's start node, and 0 otherwise.
      /// </summary>
      private double GetIsolationValveCalculatedDistance(int elementId, int pipeId)
      {
         double calcPipeL = GetPipeLength(pipeId);
         double valveDist = 0f;
         if (this.DomainDataSet.DomainElementTypeID(elementId) == 71)
         {
            valveDist = this.GetIsolationValveDistanceFromEndPoint(elementId, pipeId);
            if ((bool)IsDistanceFromStartField.GetValue(elementId))
            {
               valveDist = calcPipeL - valveDist;
            }
         }
         else if ((int)StartNodeField.GetValue(pipeId) == elementId)
         {
            valveDist = calcPipeL;
         }
         else
         {
            valveDist = 0;
         }

         return valveDist;
      }


      /// <summary>
      /// Forwards the engine's percent and cancel flag, then copies the listener's cancel back so
      /// the engine sees it. args must be a PercentProgressCancelEventArgs, or the cast throws.
      /// </summary>
      private void EngineCalculationStepProgressHandler(object sender, System.EventArgs args)
      {
         PercentProgressCancelEventArgs pargs = (PercentProgressCancelEventArgs)args;
         CalculationStepProgressEventArgs cargs = new CalculationStepProgressEventArgs(pargs.PercentProgress, string.Empty, pargs.Cancel);
         this.OnCalculationStepProgress(cargs);
         pargs.Cancel = cargs.Cancel;
      }

      /// <summary>
      /// The engine's start is reported as a step started at 0 percent.
      /// </summary>
      private void EngineCalculationStartedHandler(object sender, System.EventArgs args)
      {
         CalculationStepProgressEventArgs cargs = new CalculationStepProgressEventArgs(0, string.Empty, false);
         this.OnCalculationStepStarted(cargs);
      }

      /// <summary>
      /// The engine's finish is reported as a step finished at 100 percent.
      /// </summary>
      private void EngineCalculationFinishedHandler(object sender, System.EventArgs args)
      {
         CalculationStepProgressEventArgs cargs = new CalculationStepProgressEventArgs(100, string.Empty, false);
         this.OnCalculationStepFinished(cargs);
      }

      /// <summary>
      /// Created on first use. It maps an element type id to that type's geometry point field.
      /// </summary>
      private IHmIDToObjectDictionary GeometryFieldMap
      {
         get
         {
            if (this.m_geometryFieldMap == null)
            {
               this.m_geometryFieldMap = new HmIDToObjectHashtable(15);
            }
            return this.m_geometryFieldMap;
         }
      }

      /// <summary>
      /// Loaded once from element type 71. When this flag is true for a valve,
      /// GetIsolationValveCalculatedDistance subtracts the scaled distance from the pipe length.
      /// </summary>
      private IField IsDistanceFromStartField
      {
         get
         {
            if (this.m_fieldIsDistanceFromStart == null)
            {
               this.m_fieldIsDistanceFromStart = this.DomainDataSet.DomainElementManager(71).DomainElementField("HMIGeometryReferenceNodeIsRefStartPoint", "HmiDataSetGeometry");
            }
            return this.m_fieldIsDistanceFromStart;
         }
      }



      /// <summary>
      /// Empty until RunImpl sets it through InitializeEngineOutputFileName.
      /// </summary>
      private string m_OutputFileName = string.Empty;
      private SegmentationSystemRecordReaderWriter m_SegmentationSystemRecordReaderWriter;
      private Syrofen.Support.Storage.IStorageManager m_StorageManager;
      private Syrofen.Support.Storage.IStorageWriteContext m_StorageWriteContext;
      private Syrofen.Support.Storage.IStorageFile m_BinaryStorageFile;
      /// <summary>
      /// The caches are also built at construction, so the helpers work before LoadEngine.
      /// InitializeStorage replaces them on each run.
      /// </summary>
      private IHmIDToDoubleDictionary m_PipeLengthByPipeIDMap = new HmIDToDoubleHashtable(5000);
      private IDictionary m_PartialPipeLengthByStartIDStopIDPairMap = new Hashtable(1000);
      private IHmIDToDoubleDictionary m_FluidVolumeByPipeIDMap = new HmIDToDoubleHashtable(5000);
      private IHmIDToObjectDictionary m_HasCheckValveMap = new HmIDToObjectHashtable(5000);
      private IHmIDToObjectDictionary m_StartNodeIDByPipeIDMap = new HmIDToObjectHashtable(5000);
      private IHmIDToObjectDictionary m_StopNodeIDByPipeIDMap = new HmIDToObjectHashtable(5000);
      private IHmIDToObjectDictionary m_geometryFieldMap = null;
      private IField m_fieldIsDistanceFromStart = null;
      private IUnitizedField m_HmiGeometryReferenceNodeDistanceFromEndPointField = null;
      private Syrofen.Support.Support.IField m_StartNodeField;
      private Syrofen.Support.Support.IField m_StopNodeField;
      /// <summary>
      /// Replaced at the start of each SaveResults call.
      /// </summary>
      private Syrofen.Calculations.Segmentation.ResultsReader.SegmentationSystemRecord m_SystemRecord = null;

      /// <summary>
      /// Stays 0 until it is set by a caller or resolved by RunImpl from the first scenario.
      /// </summary>
      private int m_CriticalityStudyId = 0;
      private IField m_fieldConsiderValves;
   }
}
