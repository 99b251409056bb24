// Stand-in for the host framework's calculation bases (Syrofen.Domain): the numerical engine
// base with its progress events, the result data connection base that makes each result record
// broker once, and the broker base. The host would load engines and show progress; here a
// program creates the engine, subscribes to the events it wants and calls Run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Syrofen.Domain.ModelingObjects;
using Syrofen.Support.Support;

namespace Syrofen.Domain
{
    public interface INumericalEngine
    {
    }

    /// <summary>Progress of one calculation step; a host handler may set Cancel.</summary>
    public class CalculationStepProgressEventArgs : EventArgs
    {
        public CalculationStepProgressEventArgs(int percentProgress, string text, bool cancel)
        {
            PercentProgress = percentProgress;
            Text = text;
            Cancel = cancel;
        }

        public int PercentProgress { get; private set; }

        public string Text { get; private set; }

        public bool Cancel { get; set; }

        public void UpdateState(string text, int percentProgress)
        {
            Text = text;
            PercentProgress = percentProgress;
        }
    }

    public abstract class NumericalEngineBase : INumericalEngine
    {
        private IResultDataConnection m_resultDataConnection;

        protected NumericalEngineBase()
        {
        }

        protected NumericalEngineBase(IDomainDataSet domainDataSet, string numericalEngineTypeName)
        {
            DomainDataSet = domainDataSet;
        }

        public event EventHandler CalculationStarted;

        public event EventHandler CalculationFinished;

        public event EventHandler<CalculationStepProgressEventArgs> CalculationStepStarted;

        public event EventHandler<CalculationStepProgressEventArgs> CalculationStepProgress;

        public event EventHandler CalculationStepFinished;

        public IDomainDataSet DomainDataSet { get; private set; }

        /// <summary>The engine's result connection, made on first use.</summary>
        public IResultDataConnection ResultDataConnection
        {
            get
            {
                if (m_resultDataConnection == null)
                {
                    m_resultDataConnection = NewResultDataConnection();
                }
                return m_resultDataConnection;
            }
        }

        public void Run(ModelingElementCollection scenarios)
        {
            RunImpl(scenarios);
        }

        protected abstract IResultDataConnection NewResultDataConnection();

        protected abstract void RunImpl(ModelingElementCollection scenarios);

        protected void OnCalculationStarted(EventArgs e)
        {
            CalculationStarted?.Invoke(this, e);
        }

        protected void OnCalculationFinished(EventArgs e)
        {
            CalculationFinished?.Invoke(this, e);
        }

        protected void OnCalculationStepStarted(CalculationStepProgressEventArgs e)
        {
            CalculationStepStarted?.Invoke(this, e);
        }

        protected void OnCalculationStepProgress(CalculationStepProgressEventArgs e)
        {
            CalculationStepProgress?.Invoke(this, e);
        }

        protected void OnCalculationStepFinished(EventArgs e)
        {
            CalculationStepFinished?.Invoke(this, e);
        }
    }

    public interface IResultDataConnection
    {
        IDomainDataSet DomainDataSet { get; }

        void Open(int scenarioID);

        void Close(int scenarioID);

        IResultRecordDataBroker ResultRecordDataBroker(string resultRecordTypeName);
    }

    public abstract class ResultDataConnectionBase : IResultDataConnection
    {
        private readonly Dictionary<string, IResultRecordDataBroker> m_brokers = new Dictionary<string, IResultRecordDataBroker>();

        protected ResultDataConnectionBase(IDomainDataSet domainDataSet, INumericalEngine numericalEngine)
        {
            DomainDataSet = domainDataSet;
        }

        public IDomainDataSet DomainDataSet { get; private set; }

        /// <summary>The broker for a result record type, made once.</summary>
        public IResultRecordDataBroker ResultRecordDataBroker(string resultRecordTypeName)
        {
            IResultRecordDataBroker broker;
            if (!m_brokers.TryGetValue(resultRecordTypeName, out broker))
            {
                broker = NewResultRecordDataBroker(resultRecordTypeName);
                m_brokers.Add(resultRecordTypeName, broker);
            }
            return broker;
        }

        public abstract void Open(int scenarioID);

        public abstract void Close(int scenarioID);

        public abstract void Deactivate(int scenarioID);

        public abstract bool HasResults(int scenarioID);

        public abstract bool IsActive(int scenarioID);

        public abstract string[] ResultPathAndFileNamesFor(string databasePathAndFileName);

        public abstract double[] TimeStepsInSeconds(int scenarioID);

        /// <summary>The data set's scenario ids.</summary>
        protected HmIDCollection ResultConnectionIDs()
        {
            return ((DomainDataSet)DomainDataSet).ScenarioIDs();
        }

        protected abstract IResultRecordDataBroker NewResultRecordDataBroker(string resultRecordTypeName);
    }

    public interface IResultRecordDataBroker
    {
        object GetValue(int elementID, int scenarioID, string fieldTypeName, int timeStep);

        Array GetValuesOverTime(int elementID, int scenarioID, string fieldTypeName);

        IDictionary GetValuesForElementIDs(HmIDCollection elementIDs, int scenarioID, string fieldTypeName, int timeStep);
    }

    public abstract class ResultRecordDataBrokerBase : IResultRecordDataBroker
    {
        protected ResultRecordDataBrokerBase(IResultDataConnection resultDataConnection, string resultRecordTypeName)
        {
            ResultDataConnection = resultDataConnection;
            ResultRecordTypeName = resultRecordTypeName;
        }

        protected IResultDataConnection ResultDataConnection { get; private set; }

        protected string ResultRecordTypeName { get; private set; }

        public abstract object GetValue(int elementID, int scenarioID, string fieldTypeName, int timeStep);

        public abstract Array GetValuesOverTime(int elementID, int scenarioID, string fieldTypeName);

        /// <summary>Asks GetValue for each id.</summary>
        public virtual IDictionary GetValuesForElementIDs(HmIDCollection elementIDs, int scenarioID, string fieldTypeName, int timeStep)
        {
            Hashtable values = new Hashtable(elementIDs.Count);
            foreach (int id in elementIDs)
            {
                values[id] = GetValue(id, scenarioID, fieldTypeName, timeStep);
            }
            return values;
        }

        /// <summary>An empty table with the columns the result field type lists.</summary>
        protected ICollectionFieldListManager NewEmptyCollectionFieldListManager(IResultFieldType fieldType, int filterID, out DataTable dataTable)
        {
            dataTable = new DataTable();
            foreach (string column in ((ResultFieldType)fieldType).Columns)
            {
                dataTable.Columns.Add(column, typeof(object));
            }
            return new CollectionFieldListManagerBase((DomainDataSet)ResultDataConnection.DomainDataSet, dataTable);
        }
    }
}
