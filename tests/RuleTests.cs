/*
 * Checks edge rules of the segmentation engines by building small models with TestModel and
 * reading the results through TestRun. Each test changes one thing in the water or gas model and
 * asserts the segment count, critical valves, pipe rows or field values that follow. The last test
 * reads results while the connection is closed and again after it is reopened. StatisticsEngine is
 * a subclass that exposes the engine's protected pipe statistics so one partial pipe record can be
 * measured without a run.
 */
using System;
using Syrofen.Calculations.Segmentation.Domain;
using Syrofen.Calculations.Segmentation.ResultsReader;
using Syrofen.Domain;
using Xunit;

namespace Syrofen.Calculations.Segmentation.Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void OverriddenAndInactiveValvesAreNotStudied()
        {
            // Overrides come in pairs: valve 24 gets 2 and valve 22 gets 1. Valve 23 is then
            // marked inactive.
            TestRun run = TestModel.Water().Group(100, true, 24, 2, 22, 1).Set(23, "HMIActiveTopologyIsActive", false).StudyOf(TestModel.Study, 1).Run(JobTests.Water);

            // Valve 24 (override 2) and valve 23 (inactive) are missing from the result, while 22
            // (override 1) stays, next to PRV 4 and valves 20 and 21.
            Assert.Equal(new[] { 4, 20, 21, 22 }, run.Engine.GetSystemRecordLastWrittenToFile().CriticalValveIDs);
        }

        [Fact]
        public void MissingOrEmptyScopeSelectionSet()
        {
            // StudyOf replaces study 200 with one that points at selection set 300. No selection
            // set 300 is written, and that run yields zero segments.
            TestRun missing = TestModel.Water().StudyOf(TestModel.Study, 0, 300).Run(JobTests.Water);
            // Here set 300 exists but is empty and the group ignores valves; the run still yields
            // 5 segments, not 0.
            TestRun empty = TestModel.Water().SelectionSet(300).StudyOf(TestModel.Study, 0, 300).Group(100, false).Run(JobTests.Water);

            Assert.Equal(0, missing.Count);
            Assert.Equal(5, empty.Count);
        }

        [Fact]
        public void StudyIsFoundFromTheScenarioWhenNotSet()
        {
            // Adds study 199 for scenario 2 and runs with study 0. The engine must pick study 200,
            // the one for the run's scenario.
            TestRun run = TestModel.Water().StudyOf(199, 1, scenario: 2).Run(JobTests.Water, study: 0);

            Assert.Equal(TestModel.Study, run.Study);
            Assert.Equal(7, run.Count);
        }

        [Fact]
        public void PartialPipeLengthIsScaledAndMeasuredFromTheStopEnd()
        {
            // Valves 20 and 25 stored 5 and 40 from the stop end of a pipe whose scaled length is half
            // its length, so 25 comes first from the start.
            TestRun run = TestModel.Water().Set(10, "HMIGeometryScaledLength", 50.0).Set(20, "HMIGeometryReferenceNodeDistanceFromEndPoint", 5.0)
                .Set(20, "HMIGeometryReferenceNodeIsRefStartPoint", false).Valve(25, 10, 40)
                .Set(25, "HMIGeometryReferenceNodeIsRefStartPoint", false).Run(JobTests.Water);

            // The ratio of unified length 100 to scaled length 50 is 2. Valve 25 sits at scaled
            // 50-40=10 from the start, so 20 unified, and valve 20 sits at 50-5=45, so 90. That
            // gives segment lengths 20, 90-20=70 and 100-90=10.
            Assert.Equal(new[] { "10 1-25 20 partial" }, run.Pipes(1));
            Assert.Equal(new[] { "10 25-20 70 partial" }, run.Pipes(2));
            Assert.Equal(new[] { "10 20-2 10 partial", "11 2-21 50 partial" }, run.Pipes(3));
        }

        [Fact]
        public void PartialPipeWithoutItsStartElementHasNoLength()
        {
            // Start element 999 is not in the model, so no position can be found for the start
            // end.
            SegmentationPartialPipeRecord record = new SegmentationPartialPipeRecord();
            record.PipeId = 10;
            record.StartNodeOrValveId = 999;
            record.StopNodeOrValveId = 20;
            record.IsPartial = true;

            // Length(record) passes the record straight to GetPipeStatistics; no engine run is
            // needed.
            Assert.Equal(0.0, new StatisticsEngine(new DomainDataSet(TestModel.Water().Write())).Length(record));
        }

        [Fact]
        public void GasPipeWithoutPipeTypeHasNoVolume()
        {
            // A null pipe type removes the link to support element 301, which holds the inner
            // diameter.
            TestRun run = TestModel.Gas().Set(11, "Physical_PipeTypeID", null).Run(JobTests.Gas);

            Assert.Equal(double.NaN, run.Segment(2, "SegmentationResults_SegSegmentFluidVolume"));
        }

        [Fact]
        public void BrokersAnswerNaNBeforeOpenAndThrowForUnknownFields()
        {
            TestRun run = TestModel.Water().Run(JobTests.Water);
            // Closing the connection makes known fields read as NaN rather than throw.
            run.Connection.Close(run.Study);

            Assert.Equal(double.NaN, run.System("SegSegmentsCollectionCount"));
            Assert.Equal(double.NaN, run.Segment(1, "NodesCollection"));
            run.Connection.Open(run.Study);
            // Once the connection is open again, an unknown field name throws instead of giving
            // NaN.
            Assert.Throws<IndexOutOfRangeException>(() => run.System("Unknown"));
            Assert.Throws<IndexOutOfRangeException>(() => run.Segment(1, "Unknown"));
        }

        /// <summary>
        /// A subclass that only makes the engine's GetPipeStatistics reachable from the tests.
        /// </summary>
        private sealed class StatisticsEngine : WaterSegmentationNumericalEngine
        {
            public StatisticsEngine(IDomainDataSet dataSet)
                : base(dataSet, "SegmentationEngine")
            {
            }

            public double Length(SegmentationPartialPipeRecord record)
            {
                double length;
                bool hasCheckValve;
                // The check valve flag is produced by the same call, but the tests don't need it.
                GetPipeStatistics(record, out length, out hasCheckValve);
                return length;
            }
        }
    }
}
