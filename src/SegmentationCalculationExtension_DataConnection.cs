using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Syrofen.Calculations.Segmentation.ResultsReader;
using Syrofen.Domain;
using Syrofen.Domain.ModelingObjects;
using Syrofen.Support.Library;
using Syrofen.Support.Support;

namespace Syrofen.Calculations.Segmentation.Domain
{
    /// <summary>
    /// Tie into domain dataset.
    /// </summary>
    public class SegmentationResultDataConnection : ResultDataConnectionBase
    {
        #region Class Data Members

        /// <summary>
        /// Maps a scenario id to its open SegmentationResultReader. It stays null until Open or
        /// GetSegmentationOutputReader creates it, so the readers check for null before use.
        /// </summary>
        private System.Collections.Hashtable m_outputReaders;

        #endregion

        #region Private Constants

        /// <summary>
        /// Extension of the result file name built by GetFileName, for example
        /// "&lt;project&gt;_&lt;dataset id&gt;_&lt;scenario id&gt;.sgm".
        /// </summary>
        private const string SEGMENTATION_RESULT_FILE_EXTENSION = "sgm";

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new SegmentationResultDataConnection
        /// </summary>
        /// <param name="domainDataSet"></param>
        /// <param name="numericalEngine"></param>
        public SegmentationResultDataConnection(IDomainDataSet domainDataSet, INumericalEngine numericalEngine)
            : base(domainDataSet, numericalEngine)
        {
        }

        #endregion
        #region Class Methods

        /// <summary>
        /// Closes the specified scenario in the given domain DataSet.
        /// </summary>
        /// <param name="scenarioID">scenario id.</param>
        public override void Close(int scenarioID)
        {
            // Closing first and then removing keeps a closed reader out of the table. A scenario
            // that was never opened is ignored.
            if (OutputReaders != null && OutputReaders.Contains(scenarioID))
            {
                ((SegmentationResultReader)OutputReaders[scenarioID]).Close();
                OutputReaders.Remove(scenarioID);
            }
        }

        /// <summary>
        /// Deletes the results file for the specified scenario if it exits.
        /// </summary>
        /// <param name="scenarioID">scenario id.</param>
        public override void Deactivate(int scenarioID)
        {
            //delete the result file
            string fileName = OutputFileName(scenarioID);
            // A missing file is not an error. Deactivate does nothing when no result was ever
            // written.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }

        /// <summary>
        /// Is there any results in this connection.
        /// </summary>
        /// <returns>Result Exists</returns>
        public override Boolean HasResults(int scenarioID)
        {
            // Results count as present when a reader is already open, or failing that when the
            // result file is on disk, even if it was never opened.
            if (OutputReaders == null || !OutputReaders.Contains(scenarioID))
            {
                string outputFileName = OutputFileName(scenarioID);
                return File.Exists(outputFileName);
            }

            return true;
        }

        /// <summary>
        /// Determines if given scenario on the in the given domain DataSet is open for Reading.
        /// </summary>
        /// <param name="scenarioID">scenario id.</param>
        /// <returns>True or False.</returns>
        public override bool IsActive(int scenarioID)
        {
            // Active means a reader was opened for the scenario. A result file on disk without a
            // reader does not count.
            SegmentationResultReader outputReader = GetSegmentationOutputReader(scenarioID);
            return outputReader != null;
        }

        /// <summary>
        /// Creates a new result record data broker for the given result record type.
        /// </summary>
        protected override IResultRecordDataBroker NewResultRecordDataBroker(string resultRecordTypeName)
        {
            // The record type name chooses the broker. The segmentation and outage record types
            // share one segment broker, and unknown names get a null broker instead of an
            // exception.
            switch (resultRecordTypeName)
            {
                case "HmiScenarioResultRecord":
                    return new SegmentationSystemRecordDataBroker(this, resultRecordTypeName);
                case "SegmentationResults":
                case "OutageSegmentationResults":
                    return new SegmentationSegmentRecordDataBroker(this, resultRecordTypeName);
                default:
                    return new NullResultRecordDataBroker(this, resultRecordTypeName);

            }
        }

        /// <summary>
        /// Opens the specified scenario in the given domain DataSet.
        /// </summary>
        /// <param name="scenarioID">scenario id.</param>
        public override void Open(int scenarioID)
        {
            // Constructs out filename from the project path & filename, id's of the DataSet and scenario.
            string outputPathAndFileName = OutputFileName(scenarioID);
            // With no result file nothing is opened, so IsActive stays false and the brokers
            // return NaN or fall back.
            if (System.IO.File.Exists(outputPathAndFileName))
            {
                SegmentationResultReader resultReader = new SegmentationResultReader(outputPathAndFileName);

                if (OutputReaders == null)
                {
                    m_outputReaders = new System.Collections.Hashtable();
                }
                // Registering the reader before calling Open lets GetSegmentationOutputReader find
                // it. A second Open for the same scenario replaces the earlier reader without
                // closing it.
                OutputReaders[scenarioID] = resultReader;

                GetSegmentationOutputReader(scenarioID).Open(outputPathAndFileName);
            }
        }

        /// <overloads>
        /// Returns the a string array of file names and paths for all the results for the given project.
        /// </overloads>
        /// <summary>
        /// Gets a string array of file names and paths for all the results for the given project.
        /// </summary>
        /// <param name="databasePathAndFileName">Project path</param>
        /// <returns>Result file names.</returns>
        public override string[] ResultPathAndFileNamesFor(string databasePathAndFileName)
        {
            // Result ids are combined with the ids of the scenario link support elements, so files
            // written for either kind of id are found.
            HmIDCollection elementIDs = ResultConnectionIDs();
            ISupportElementManager segmentationScenarioSupportElementManager = DomainDataSet.SupportElementManager(
                                                                       (int)
                                                                       Syrofen.Support.Support.
                                                                           TreeNodeType.
                                                                           SegmentationV8i_ScenarioLink_Node);

            elementIDs.AddRange(segmentationScenarioSupportElementManager.ElementIDs());
            string[] resultFiles = new string[0];

            for (int i = 0; i < elementIDs.Count; i++)
            {
                int criticalityStudyId = elementIDs[i];
                // The wildcard form gives "<project>_<dataset id>_*.<ext>", so every iteration
                // matches every scenario of this dataset. Files already found are not added again.
                string scenarioPathAndFileName = GetFileName(databasePathAndFileName, DomainDataSet.Id,
                                                           criticalityStudyId, ResultFileExtension,
                                                           true, GetConnectionType(DomainDataSet));
                // The wildcard pattern is split into a directory and a file name mask, because
                // Directory.GetFiles takes them as separate arguments.
                string[] scenarioResultFiles = Directory.GetFiles(Path.GetDirectoryName(scenarioPathAndFileName),
                                                                Path.GetFileName(scenarioPathAndFileName));

                resultFiles = ArrayLibrary.Combine(resultFiles, scenarioResultFiles.Except(resultFiles).ToArray());
            }

            return resultFiles;
        }

        /// <summary>
        /// Returns a list of the discretized time steps in the specified domain DataSet & scenario ID.
        /// </summary>
        /// <returns>An array of doubles represented in seconds.</returns>
        public override double[] TimeStepsInSeconds(int scenarioID)
        {
            // Segmentation results have no time steps, so this returns null instead of an empty
            // array.
            return null;
        }

        /// <summary>
        /// Returns null when the scenario has no open reader. Every caller treats null as "no
        /// results". This call also creates the table when it is missing.
        /// </summary>
        public SegmentationResultReader GetSegmentationOutputReader(int scenarioID)
        {
            if (m_outputReaders == null)
            {
                m_outputReaders = new System.Collections.Hashtable();
            }

            return (SegmentationResultReader)m_outputReaders[scenarioID];
        }

        public virtual string OutputFileName(Int32 scenarioID)
        {
            return OutputFileName(scenarioID, false);
        }

        public virtual string OutputFileName(Int32 scenarioID, Boolean withWildCard)
        {
            // Result files sit next to the project file and are named from the project path, the
            // dataset id and the scenario id.
            return GetFileName(GetProjectFileName(), DomainDataSet.Id, scenarioID, ResultFileExtension, withWildCard, GetConnectionType(DomainDataSet));
        }

        public string GetProjectFileName()
        {
            return (string)((IDataSourceConnection)(DomainDataSet.DomainDataSetManager.DataSource)).GetConnectionProperty(ConnectionProperty.DatabasePathAndFileName);
        }

        #endregion

        #region Class Properties

        protected System.Collections.Hashtable OutputReaders
        {
            get { return m_outputReaders; }
            set { m_outputReaders = value; }
        }

        protected virtual string ResultFileExtension
        {
            get
            {
                return SEGMENTATION_RESULT_FILE_EXTENSION;
            }
        }

        #endregion

        #region Private Static Methods

        /// <summary>
        /// The connection type decides whether the database extension is removed from the project
        /// path before the result name is built.
        /// </summary>
        private static ConnectionType GetConnectionType(IDomainDataSet domainDataSet)
        {
            IDataSourceConnection dataSource = (IDataSourceConnection)domainDataSet.DomainDataSetManager.DataSource;
            return ((ConnectionType)dataSource.GetConnectionProperty(ConnectionProperty.ConnectionType));
        }

        private string GetFileName(string databasePathAndFileName, int domainDataSetId, int scenarioId,
            string extension, bool withWildCard, ConnectionType connType)
        {
            // For database connections the project file's extension is removed first. A project
            // "C:\p\net.db" with dataset 3 and scenario 12 then gives "C:\p\net_3_12.sgm" instead
            // of "net.db_3_12.sgm".
            string pathAndFileName = (connType == ConnectionType.Database) ? 
                ConnectionPropertyHelper.GetFileNameWithNoDatabaseExtension(databasePathAndFileName, 
                connType) : databasePathAndFileName;
            // Ids are formatted with the invariant culture, so the file name does not depend on
            // the machine's number format.
            object[] args = new object[] { pathAndFileName, domainDataSetId.ToString(System.Globalization.CultureInfo.InvariantCulture), 
                scenarioId.ToString(System.Globalization.CultureInfo.InvariantCulture), extension };
            if (withWildCard)
            {
                // Placeholder {2} is left out, so the scenario id is replaced by "*".
                return string.Format(@"{0}_{1}_*.{3}", args);
            }
            else
            {
                return string.Format(@"{0}_{1}_{2}.{3}", args);
            }
        }
        #endregion
    }

    /// <summary>
    /// Tie into domain dataset.
    /// </summary>
    public class OutageSegmentationResultDataConnection : SegmentationResultDataConnection
    {
        #region Private Constants

        /// <summary>
        /// Outage results use their own extension, so they live in a separate file from isolation
        /// segment results of the same scenario.
        /// </summary>
        private const string OUTAGE_SEGMENTATION_RESULT_FILE_EXTENSION = "osm";

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new OutageSegmentationResultDataConnection
        /// </summary>
        /// <param name="domainDataSet">DomainDataSet</param>
        /// <param name="numericalEngine">NumericalEngine</param>
        public OutageSegmentationResultDataConnection(IDomainDataSet domainDataSet, INumericalEngine numericalEngine)
            : base(domainDataSet, numericalEngine)
        {
        }

        #endregion

        #region Class Properties

        /// <summary>
        /// Changing only the extension lets the whole base file handling serve outage results.
        /// </summary>
        protected override string ResultFileExtension
        {
            get
            {
                return OUTAGE_SEGMENTATION_RESULT_FILE_EXTENSION;
            }
        }

        #endregion
    }
}
