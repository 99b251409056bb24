/*
 * A result broker that answers every single-value request with NaN and every time-series request
 * with an empty double array, whatever element, scenario, field or time step is asked for.
 */
using System;
using Syrofen.Support.Support;
using Syrofen.Domain;
using Syrofen.Domain.ModelingObjects;
using Syrofen.Network;

namespace Syrofen.Calculations.Segmentation.Domain
{
    public sealed class NullResultRecordDataBroker : ResultRecordDataBrokerBase
    {
        public NullResultRecordDataBroker(IResultDataConnection resultDataConnection, string resultBrokerName)
            : base(resultDataConnection, resultBrokerName)
        {
        }

        /// <summary>
        /// Returns a NaN value for the element
        /// </summary>
        public override object GetValue(int elementID, int scenarioID, string fieldTypeName, int timeStep)
        {
            return (double.NaN);
        }

        public override Array GetValuesOverTime(int elementID, int scenarioID, string fieldTypeName)
        {
            // A new zero-length array, so a caller that walks the series sees no time steps
            // instead of null.
            return (new double[0]);
        }
    }
}
